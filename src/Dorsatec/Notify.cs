namespace Dorsatec
{
    /// <summary>
    /// The notify types that actions receive from AppPanel.notify and ActionOperation
    /// </summary>
    public static class Notify
    {
        public const int NOTIFY_TYPE_RESET = 1;
        public const int NOTIFY_TYPE_REFRESH_TABLE_VARIABLES = 3;
        public const int NOTIFY_TYPE_SHOW = 4;
        public const int NOTIFY_TYPE_HIDE = 5;
        public const int NOTIFY_TYPE_ENABLE = 6;
        public const int NOTIFY_TYPE_DISABLE = 7;
        public const int NOTIFY_TYPE_COLOR = 9;
        public const int NOTIFY_TYPE_TEXTCOLOR = 10;
        public const int NOTIFY_TYPE_REFRESH = 12;
    }
}
