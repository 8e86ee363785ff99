/* Stand-in for coredll.dll, the handheld's OS library: the three calls the client makes
 * (PlaySound, KernelIoControl for IOCTL_HAL_GET_DEVICEID, GetSystemPowerStatusEx2).
 * Built with: gcc -shared -fPIC -o libcoredll.so coredll.c; mapped by <dllmap> in JaltaRio.exe.config. */
#include <glob.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define IOCTL_HAL_GET_DEVICEID 0x01010054 /* FILE_DEVICE_HAL << 16 | 21 << 2 */

/* The client's string has no CharSet, so Mono hands it over as UTF-8. Reports the file on stderr. */
int PlaySound(const char *sound, void *module, int flags)
{
    (void)module; (void)flags;
    if (sound) fprintf(stderr, "PlaySound: %s\n", sound);
    return 1;
}

/* DEVICE_ID: five DWORDs (size, preset id offset and bytes, platform id offset and bytes), then
 * the ids. The 32 hex digits of /etc/machine-id fill a DWORD and three WORDs (preset id) and six
 * bytes (platform id), so the client's id reads as the machine id in GUID form. */
int KernelIoControl(int code, void *in, int inSize, unsigned char *out, int outSize, int *returned)
{
    unsigned char id[36] = {0};
    uint32_t head[5] = {36, 20, 10, 30, 6}, d;
    unsigned int b[16];
    char hex[33] = {0};
    FILE *f;
    int i;
    (void)in; (void)inSize;
    if (code != IOCTL_HAL_GET_DEVICEID) return 0;
    f = fopen("/etc/machine-id", "r");
    if (!f) return 0;
    i = fscanf(f, "%32s", hex);
    fclose(f);
    if (i != 1 || strlen(hex) != 32) return 0;
    for (i = 0; i < 16; i++)
        if (sscanf(hex + 2 * i, "%2x", &b[i]) != 1) return 0;
    if (returned) *returned = 36;
    if (!out || outSize < 36) return 0;
    memcpy(id, head, sizeof head);
    d = b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3];
    memcpy(id + 20, &d, 4);
    for (i = 0; i < 3; i++) {
        uint16_t w = (uint16_t)(b[4 + 2 * i] << 8 | b[5 + 2 * i]);
        memcpy(id + 24 + 2 * i, &w, 2);
    }
    for (i = 0; i < 6; i++) id[30 + i] = (unsigned char)b[10 + i];
    memcpy(out, id, 36);
    return 1;
}

/* Laid out as the client's SYSTEM_POWER_STATUS_EX2 (56 bytes). */
struct power_status {
    uint8_t ACLineStatus, BatteryFlag, BatteryLifePercent, Reserved1;
    uint32_t BatteryLifeTime, BatteryFullLifeTime;
    uint8_t Reserved2, BackupBatteryFlag, BackupBatteryLifePercent, Reserved3;
    uint32_t BackupBatteryLifeTime, BackupBatteryFullLifeTime;
    uint32_t BatteryVoltage, BatteryCurrent, BatteryAverageCurrent, BatteryAverageInterval;
    uint32_t BatterymAHourConsumed, BatteryTemperature, BackupBatteryVoltage;
    uint8_t BatteryChemistry;
};

/* Mains power; battery percent from /sys/class/power_supply when present, else 100.
 * Returns the bytes copied, as the device does. */
uint32_t GetSystemPowerStatusEx2(struct power_status *status, uint32_t len, int update)
{
    struct power_status s;
    int percent = 100;
    glob_t g;
    (void)update;
    if (glob("/sys/class/power_supply/*/capacity", 0, NULL, &g) == 0) {
        FILE *f = fopen(g.gl_pathv[0], "r");
        if (f) {
            if (fscanf(f, "%d", &percent) != 1 || percent < 0 || percent > 100) percent = 100;
            fclose(f);
        }
    }
    globfree(&g);
    memset(&s, 0, sizeof s);
    s.ACLineStatus = 1;
    s.BatteryFlag = percent < 5 ? 4 : percent < 33 ? 2 : 1;
    s.BatteryLifePercent = (uint8_t)percent;
    s.BatteryLifeTime = s.BatteryFullLifeTime = 0xFFFFFFFF;
    s.BackupBatteryFlag = 128;
    s.BackupBatteryLifePercent = 255;
    s.BackupBatteryLifeTime = s.BackupBatteryFullLifeTime = 0xFFFFFFFF;
    s.BatteryTemperature = 0xFFFFFFFF;
    if (!status) return 0;
    if (len > sizeof s) len = sizeof s;
    memcpy(status, &s, len);
    return len;
}
