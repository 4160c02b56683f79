/*
 * Wraps one INI file path and reads or writes its values through the profile-string calls of
 * NativeMethods; each call names the file by path, so the path is the only state kept.
 */
using System.Text;

namespace INIReader
{
    /// <summary>
    /// Reads and writes the values of one INI file.
    /// </summary>
    public class IniReader
    {
        /// <summary>
        /// Capacity of the read buffer; a longer value comes back cut to fit.
        /// </summary>
        const int MaxValueLength = 32767;

        readonly string file;

        public IniReader(string file)
        {
            this.file = file;
        }

        public void Write(string section, string key, string value)
        {
            NativeMethods.WritePrivateProfileString(section, key, value, file);
        }

        public void Write(string section, string key, int value)
        {
            // Invariant culture writes 1000 as "1000" whatever the user's locale.
            Write(section, key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public string ReadString(string section, string key, string defaultValue)
        {
            StringBuilder value = new StringBuilder(MaxValueLength);
            NativeMethods.GetPrivateProfileString(section, key, defaultValue, value, value.Capacity, file);
            return value.ToString();
        }
    }
}
