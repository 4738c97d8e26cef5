// Small working replacement for the script API's ScriptSettings: it really reads and writes the ini file,
// handing the format on to ini-parser-netstandard. Numbers are in invariant culture; a missing file,
// section or key gives the default.
using System;
using System.Globalization;
using System.IO;
using IniParser;
using IniParser.Model;

namespace GTA
{
    public class ScriptSettings
    {
        private readonly string _path;
        private readonly IniData _data;

        private ScriptSettings(string path, IniData data)
        {
            _path = path;
            _data = data;
        }

        public static ScriptSettings Load(string path)
        {
            return new ScriptSettings(path, File.Exists(path) ? new FileIniDataParser().ReadFile(path) : new IniData());
        }

        public T GetValue<T>(string section, string name, T defaultValue)
        {
            string value = _data[section]?[name];
            return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        public void SetValue<T>(string section, string name, T value)
        {
            _data.Sections.AddSection(section);
            _data[section][name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public void Save()
        {
            new FileIniDataParser().WriteFile(_path, _data);
        }
    }
}
