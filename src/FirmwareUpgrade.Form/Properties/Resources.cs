using System.IO;

namespace FirmwareUpgrade.Properties
{
    /// <summary>
    /// The resources embedded in the form's assembly.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The built-in firmware image that Upgrade sends: a placeholder with a 16-byte "dv1" header.
        /// </summary>
        internal static byte[] _3F1SW_FW_V1_0_7 => Read("_3F1SW_FW_V1_0_7.bin");

        private static byte[] Read(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("FirmwareUpgrade.Resources." + name))
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
