/*
 * Stores one object of type T as indented JSON in a single file and reads it back with Json.NET.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Newtonsoft.Json;
using Microsoft;

namespace SiteRemoteNG.Framework.Config
{
    public class FileConfig<T> where T : class
    {
        private string fileName;

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated.")]
        public FileConfig(string fileName)
        {
            Requires.NotNull(fileName, nameof(fileName));

            this.fileName = fileName;
        }

        public bool TryRead(out T config)
        {
            config = default(T);

            // A missing file is the only case that returns false, leaving config null.
            if (!File.Exists(fileName))
            {
                return false;
            }

            // I/O errors and malformed JSON throw from here or from the next line instead of
            // returning false.
            var contents = File.ReadAllText(fileName);
            config = JsonConvert.DeserializeObject<T>(contents);
            return true;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Validated.")]
        public void Save(T config)
        {
            Requires.NotNull(config, nameof(config));

            var contents = JsonConvert.SerializeObject(config, Formatting.Indented);

            // Creates the parent directory first because WriteAllText fails when it is missing.
            // The full path is needed because a bare name such as "a.json" would otherwise give an
            // empty directory name.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            // Replaces any existing file in full.
            File.WriteAllText(fileName, contents);
        }
    }
}
