namespace AldeZo
{
    /// <summary>
    /// Fastboot stage state shared with the restore: whether the phone could boot into recovery.
    /// </summary>
    public static class Fastboot_State
    {
        public static bool Fb_Flag_CanGotoRecovery = false;
    }
}
