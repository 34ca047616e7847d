using System;

namespace AldeZo
{
    /// <summary>
    /// End user update mode: one device, an overall bar of 1000 and a result box. The bar is
    /// shared by the four stages; each stage's steps take the fractions below of their stage.
    /// </summary>
    public static class EUU_Mode
    {
        public static bool EUU_Flag_Enable = false;

        public const int EUU_pb_TotalScore = 1000;
        public static int EUU_pb_TotalScore_Backup = 100;
        public static int EUU_pb_TotalScore_AMSS = 500;
        public static int EUU_pb_TotalScore_OS = 300;
        public static int EUU_pb_TotalScore_Restore = 100;

        // The backup is done before the bar first moves, so its share counts from the start.
        public static int EUU_IMa_ScoreOf_Backup = EUU_pb_TotalScore_Backup;
        public static int EUU_IMa_ScoreOf_AMSS = 0;
        public static int EUU_IMa_ScoreOf_OS = 0;
        public static int EUU_IMa_ScoreOf_Restore = 0;
        public static int EUU_IMa_TotalScore = 0;

        // AMSS stage
        public static double EUU_pb_AMSS_HEX_Before = 0.02;
        public static double EUU_pb_AMSS_HEX_Finish = 0.08;
        public static double EUU_pb_AMSS_DBL = 0.05;
        public static double EUU_pb_AMSS_FSBL = 0.05;
        public static double EUU_pb_AMSS_OSBL = 0.05;
        public static double EUU_pb_AMSS_AMSS = 0.60;
        public static double EUU_pb_AMSS_APPSBOOT = 0.05;
        public static double EUU_pb_AMSS_DSP1 = 0.10;
        public static int EUU_pb_AMSS_TotalImgSize = 1;
        public static int EUU_pb_AMSS_DisplasyInterval = 10;
        public static int EUU_pb_AMSS_IntervalCounter = 0;
        public static bool EUU_pb_AMSS_NowBurning_AMSS = false;
        public static bool EUU_pb_AMSS_NowBurning_DSP1 = false;

        // OS stage
        public static double EUU_pb_OS_SettingVar = 0.05;
        public static double EUU_pb_OS_EraseSetupData = 0.05;
        public static double EUU_pb_OS_Boot = 0.10;
        public static double EUU_pb_OS_System = 0.40;
        public static double EUU_pb_OS_UserData = 0.15;
        public static double EUU_pb_OS_Recovery = 0.10;
        public static double EUU_pb_OS_Splash1 = 0.05;
        public static double EUU_pb_OS_DevInfo = 0.05;
        public static double EUU_pb_OS_Touch = 0.05;
        public static bool EUU_pb_OS_NowBurning_System = false;

        // Restore stage: scored once the phone is back for the restore.
        public static double EUU_pb_Restore_PreWork = 1.0;
    }
}
