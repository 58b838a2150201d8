/*
 * Outcome of an elevated installer run, exchanged through a text file holding two integers
 * separated by a semicolon: components needing a restart, then failed components.
 */
using System.IO;
using System;

namespace Installer.Common.InterProcess
{
    public struct InstallerResult
    {
        public bool Success;
        public ApplicationComponents RestartRequiredComponents;
        public ApplicationComponents FailedComponents;

        /// <summary>
        /// Any failure, such as a missing file, a wrong number of parts or a non-numeric part,
        /// returns Success false. For example, "2;0" gives Success true, restart flags 2 and no
        /// failed components.
        /// </summary>
        public static InstallerResult ReadFromFile(string filePath)
        {
            try
            {
                var content = File.ReadAllText(filePath);
                var items = content.Split(new[] {';'});
                if (items.Length != 2)
                {
                    throw new InvalidDataException("Unexpected content in : " + filePath);
                }

                int successValue, failedValue;
                if (int.TryParse(items[0], out successValue) && int.TryParse(items[1], out failedValue))
                {
                    return new InstallerResult
                    {
                        Success = true,
                        RestartRequiredComponents = (ApplicationComponents) successValue,
                        FailedComponents = (ApplicationComponents) failedValue
                    };
                }

                throw new InvalidDataException("Unable to parse results.");
            }
            catch (Exception)
            {
                return new InstallerResult {Success = false};
            }
        }

        /// <summary>
        /// Success itself isn't written; a reader treats any parseable file as success.
        /// </summary>
        public static void WriteToFile(string filePath, InstallerResult result)
        {
            var content = $"{(int) result.RestartRequiredComponents};{(int) result.FailedComponents}";
            File.WriteAllText(filePath, content);
        }
    }
}
