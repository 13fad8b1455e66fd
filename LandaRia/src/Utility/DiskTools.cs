namespace LandaRia.Utility
{
    public class DiskTools
    {
        /// <param name="path">Full path to the vhd file, including the drive letter</param>
        public static void AttachVirtualHardDisk(string path)
        {
            //Currently this is NOT supported in a clean way by WinRT or .NET
        }
    }
}
