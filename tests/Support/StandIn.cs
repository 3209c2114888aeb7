namespace Veldelor.Tests.Support
{
    using System;
    using System.IO;

    /// <summary>
    /// The stand-in RTU started in-process on a free loopback port, serving a fresh folder as C:
    /// (with README.TXT in it); disposing stops it and deletes the folder.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        public StandIn(bool forth = false)
        {
            Folder = Path.Combine(Path.GetTempPath(), "rtu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, "README.TXT"), "hello");
            Rtu = RtuStub.Rtu.Start(0, Folder, forth);
        }

        public RtuStub.Rtu Rtu { get; private set; }
        public string Folder { get; private set; }
        public int Port { get { return Rtu.Port; } }

        public void Dispose()
        {
            Rtu.Dispose();
            Directory.Delete(Folder, true);
        }
    }
}
