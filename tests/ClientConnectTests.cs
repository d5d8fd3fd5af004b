using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FoxLauncherUpdater.Tests
{
    public class ClientConnectTests
    {
        [Fact]
        public void DeleteFileRemovesNestedFolder()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(root, "a", "b"));
            File.WriteAllText(Path.Combine(root, "top.txt"), "1");
            File.WriteAllText(Path.Combine(root, "a", "b", "deep.txt"), "2");

            ClientConnect.DeleteFile(root);

            Assert.False(Directory.Exists(root));
        }
    }
}
