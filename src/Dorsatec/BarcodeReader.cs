/*
 * Drives the barcode scanner on a handheld device and uses the device name to pick one of two
 * paths. The name is fetched once and cached. When it contains "Memor", init_reader creates a
 * laser engine and a scanner-setup object, and enable/disable attach or detach the read handler.
 * On other devices, four trigger ids are set through static device calls. init_reader must run
 * first on the "Memor" path, and every public method except start_reader swallows all exceptions.
 */
using System;

namespace Dorsatec
{
    public class BarcodeReader
    {
        /// <summary>
        /// Created only by init_reader on the "Memor" path and null otherwise, so start_reader does
        /// nothing on other devices.
        /// </summary>
        private datalogic.datacapture.Laser reader = null;
        private datalogic.pdc.DLScannerSetup settings = null;
        /// <summary>
        /// An empty string means the name has not been fetched yet; once it is filled, later calls
        /// skip the device query.
        /// </summary>
        private string Name = "";
        /// <summary>
        /// Tracks whether the read handler is attached, so repeated enable or disable calls never
        /// add or remove it twice.
        /// </summary>
        private bool enabled = false;

        public void init_reader()
        {
            try
            {
                if (Name == "")
                {
                    datalogic.device.Device device = new datalogic.device.Device();
                    device.GetName(out Name);
                }

                // Other devices need no engine objects here, because their scanning is driven only
                // by the trigger settings applied in the other methods.
                if (Name.IndexOf("Memor") == -1) return;

                reader = new datalogic.datacapture.Laser();
                settings = new datalogic.pdc.DLScannerSetup();
                // Turns the always-enabled scan parameter off and saves it; release_reader sets
                // the same parameter back to enabled.
                settings.setParameter(datalogic.pdc.SCAN_Parameters.SCAN_PARAM_SCAN_ALWAYS_ENABLED, datalogic.pdc.SCAN_Parameters.SCAN_PARAM_DISABLE);
                settings.update();
                settings.save();
            }
            catch
            {
            }
        }

        public void release_reader()
        {
            try
            {
                if (Name == "")
                {
                    datalogic.device.Device device = new datalogic.device.Device();
                    device.GetName(out Name);
                }
                // On other devices, release applies the same trigger input type, 4096, that
                // enable_reader uses.
                if (Name.IndexOf("Memor") == -1)
                {
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)65536, (Datalogic.API.Device.TriggerInputType)4096);
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)131072, (Datalogic.API.Device.TriggerInputType)4096);
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)524288, (Datalogic.API.Device.TriggerInputType)4096);
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)262144, (Datalogic.API.Device.TriggerInputType)4096);
                    return;
                }
                settings.setParameter(datalogic.pdc.SCAN_Parameters.SCAN_PARAM_SCAN_ALWAYS_ENABLED, datalogic.pdc.SCAN_Parameters.SCAN_PARAM_ENABLE);
                settings.update();
                settings.save();
            }
            catch
            {
            }
        }

        public void disable_reader()
        {
            try
            {
                if (Name == "")
                {
                    datalogic.device.Device device = new datalogic.device.Device();
                    device.GetName(out Name);
                }
                if (Name.IndexOf("Memor") == -1)
                {
                    // Sets the same four trigger ids as enable_reader, but with input type 0
                    // instead of 4096.
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)65536, (Datalogic.API.Device.TriggerInputType)0);
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)131072, (Datalogic.API.Device.TriggerInputType)0);
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)524288, (Datalogic.API.Device.TriggerInputType)0);
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)262144, (Datalogic.API.Device.TriggerInputType)0);
                    return;
                }

                // Skipped when already disabled, so a second call does not try to detach a handler
                // that is not attached.
                if (enabled)
                {
                    reader.ScannerEnabled = false;
                    reader.GoodReadEvent -= new datalogic.datacapture.ScannerEngine.LaserEventHandler(reader_GoodReadEvent);
                    enabled = false;
                }
            }
            catch { }
        }

        public void enable_reader()
        {
            try
            {
                if (Name == "")
                {
                    datalogic.device.Device device = new datalogic.device.Device();
                    device.GetName(out Name);
                }
                if (Name.IndexOf("Memor") == -1)
                {
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)65536, (Datalogic.API.Device.TriggerInputType)4096);
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)131072, (Datalogic.API.Device.TriggerInputType)4096);
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)524288, (Datalogic.API.Device.TriggerInputType)4096);
                    Datalogic.API.Device.SetTriggerType((Datalogic.API.Device.TriggerId)262144, (Datalogic.API.Device.TriggerInputType)4096);
                    return;
                }
                // Guards against subscribing the handler twice, which would deliver each read to
                // scanObject twice.
                if (!enabled)
                {
                    reader.ScannerEnabled = true;
                    reader.GoodReadEvent += new datalogic.datacapture.ScannerEngine.LaserEventHandler(reader_GoodReadEvent);
                    enabled = true;
                }
            }
            catch { }
        }

        public void start_reader()
        {
            // Presses the trigger from software, only when init_reader has created the engine.
            if (reader != null) reader.PressTrigger();
        }

        private void reader_GoodReadEvent(datalogic.datacapture.ScannerEngine sender)
        {
            // A read that arrives while no scanObject is set is dropped, and lastScan is left
            // unchanged.
            if (DorsatecUtils.scanObject != null)
            {
                // lastScan keeps the trimmed text, while onScanned receives the raw text with any
                // surrounding whitespace.
                DorsatecUtils.lastScan = reader.BarcodeDataAsText.Trim();
                DorsatecUtils.scanObject.onScanned(reader.BarcodeDataAsText);
            }
        }

    }
}
