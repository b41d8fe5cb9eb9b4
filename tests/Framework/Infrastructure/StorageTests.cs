/*
 * Checks three things about the multi-file queue storage: it keeps items across new instances, it
 * recovers from a damaged or out-of-range props file, and it removes exactly the items a Peek
 * returned. It also checks that FileConfig saves and reads settings. Each test uses its own
 * temporary folder, which Dispose deletes together with the bare-name config file in the current
 * folder.
 */
using System;
using System.IO;
using SiteRemoteNG.Framework.Config;
using SiteRemoteNG.Framework.Serialization;
using SiteRemoteNG.Framework.Storage;
using Xunit;

namespace Dralevio.Tests.Framework
{
    public class StorageTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "fw-storage-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            File.Delete(Path.GetFileName(folder) + ".json");
        }

        private MultiFileBlockQueueStorage<string> Open() => new MultiFileBlockQueueStorage<string>(2, 100, folder, JsonTextSerializer.CreateDefault());

        [Fact]
        public void QueueKeepsItemsAcrossInstancesAndRemovesByVersion()
        {
            var queue = Open();
            foreach (var item in new[] { "a", "b", "c", "d", "e" }) queue.Einqueue(item);

            uint version;
            // The version identifies this peeked batch; Remove uses it later.
            Assert.Equal(new[] { "a", "b", "c" }, queue.Peek(3, out version));
            // Added after the peek, so a later Remove(version) must leave it in place.
            queue.Einqueue("f");

            // A props file cut short or out of range gives way to its backup.
            File.WriteAllText(Path.Combine(folder, "prop.dat"), "{\"First\":1,");
            queue = Open();
            // Recovery keeps all six items, including "f", and returns the same batch version.
            Assert.Equal(6, queue.Count);
            Assert.Equal(new[] { "a", "b", "c" }, queue.Peek(3, out var again));
            Assert.Equal(version, again);

            // Only the three peeked items go: six minus three leaves d, e and f.
            Assert.Equal(3, queue.Remove(version));
            Assert.Equal(3, queue.Count);

            File.WriteAllText(Path.Combine(folder, "prop.dat"), "{\"First\":5,\"Last\":1}");
            queue = Open();
            Assert.Equal(3, queue.Count);
            // Asking for ten returns only the three items present.
            Assert.Equal(new[] { "d", "e", "f" }, queue.Peek(10, out version));
            Assert.Equal(3, queue.Remove(version));
            Assert.Equal(0, Open().Count);
        }

        public class Settings
        {
            public string Name { get; set; }
            public int Port { get; set; }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)] // a file of the current folder
        public void FileConfigSavesAndReads(bool bareName)
        {
            // For the full path neither the folder nor "sub" exists yet, so Save has to create
            // them.
            var config = new FileConfig<Settings>(bareName ? Path.GetFileName(folder) + ".json" : Path.Combine(folder, "sub", "settings.json"));
            // A missing file reads as false with a null result.
            Assert.False(config.TryRead(out var missing));
            Assert.Null(missing);

            config.Save(new Settings { Name = "n", Port = 8080 });
            Assert.True(config.TryRead(out var read));
            Assert.Equal("n", read.Name);
            Assert.Equal(8080, read.Port);
        }
    }
}
