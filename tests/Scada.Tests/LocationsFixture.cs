/*
 * Sets up a throwaway install directory and points Locations at it before any test in the
 * Locations collection runs, then deletes both the marker file and that directory when the
 * collection ends.
 */
using ScadaBase.Common;
using System.Text.Json;

namespace Scada.Tests
{
    /// <summary>
    /// Locations每个进程只初始化一次：在程序目录的上级放install_dir，指向一个带locations.json的临时安装目录
    /// </summary>
    public class LocationsFixture : IDisposable
    {
        public string InstallDir { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        /// <summary>
        /// Trimming the trailing separator makes GetDirectoryName return the parent of the program
        /// directory instead of the program directory itself.
        /// </summary>
        private readonly string marker = Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!, "install_dir");

        public LocationsFixture()
        {
            Directory.CreateDirectory(InstallDir);
            File.WriteAllText(marker, InstallDir + "\n");
            File.WriteAllText(Path.Combine(InstallDir, "locations.json"),
                "{\"files\":[{\"key\":\"lastStoreFile\",\"name\":\"last_store.txt\"},{\"key\":\"storeSolutionTables\",\"name\":\"store_tables.txt\"}]," +
                "\"dirs\":[{\"key\":\"data\",\"name\":\"data\",\"dirs\":[{\"key\":\"logs\",\"name\":\"logs\"}]}]}");
            // Runs last, once both the marker and locations.json are in place.
            Locations.InitFileStructure(JsonSerializer.Deserialize<DInfo>(Locations.InitInstallDir())!, true);
        }

        public void Dispose()
        {
            File.Delete(marker);
            Directory.Delete(InstallDir, true);
        }
    }
}
