namespace CalmeZa.Launcher.Models
{
    /// <summary>
    /// Answer of the update API: the newest versions and where to download them.
    /// </summary>
    public class UpdateData
    {
        public string Version { get; set; }
        public string VersionBeta { get; set; }
        public string DlPath { get; set; }
        public string DlPathBeta { get; set; }
    }
}
