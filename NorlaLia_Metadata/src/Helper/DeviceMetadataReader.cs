/*
 * Loads device metadata for a model from a JSON file embedded in this assembly. ReadFromResource
 * finds the resource by name, reads its stream to the end as text and deserializes it with
 * Newtonsoft.Json into DeviceMetadata and its nested types. It returns null for no matching
 * resource, for a missing or empty stream, and for any exception, which the catch swallows.
 */
using NorlaLia_Metadata.Classes;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NorlaLia_Metadata.Helper
{
    public static class DeviceMetadataReader
    {
        /// <summary>
        /// Resource names are expected to end in "&lt;model&gt;.DeviceMetadata.json", for example
        /// model "K70" looks for a name ending in "K70.DeviceMetadata.json".
        /// </summary>
        private const string METADATA_FILENAME = "DeviceMetadata.json";

        public static DeviceMetadata ReadFromResource(string model)
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Matches by suffix, so the first resource whose name ends in the model followed
                // by the file name wins; a null model matches the first metadata resource.
                var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(model + "." + METADATA_FILENAME));

                // FirstOrDefault gives null when no name matches, so this covers the not-found
                // case.
                if (string.IsNullOrEmpty(resourceName))
                {
                    return null;
                }

                var deviceMetadata = default(DeviceMetadata);

                // Starting empty means a null stream leaves nothing to deserialize and the method
                // returns null.
                var json = "";
                using (var stream = assembly.GetManifestResourceStream(resourceName))
                {
                    if (stream != null)
                    {
                        using (var reader = new StreamReader(stream))
                        {
                            json = reader.ReadToEnd();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(json))
                {
                    // Properties missing from the JSON keep their defaults, so callers must expect
                    // null nested objects and arrays.
                    deviceMetadata = JsonConvert.DeserializeObject<DeviceMetadata>(json);
                }
                return deviceMetadata;
            }
            catch
            {
            }
            // Reached only after an exception was caught.
            return null;
        }
    }
}
