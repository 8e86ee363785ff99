using System;

namespace Dorsatec
{
    /// <summary>
    /// Indicator the Action flow state
    /// </summary>
    public static class ActionFlow
    {
        /// <summary>
        /// STOP indicator
        /// </summary>
        public static int STOP = 0;

        /// <summary>
        /// NEXT indicator
        /// </summary>
        public static int NEXT = 1;
        
        /// <summary>
        /// CONTINUE indicator
        /// </summary>
        public static int CONTINUE = 2;
    }

}
