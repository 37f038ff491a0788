using System;
using System.Collections.Generic;
using System.Linq;

namespace SPARTA.DataStructure {
    /// <summary>
    /// Step types are 0 key down, 1 key up, 2 scroll and 3 delay; only the fields of its type are used.
    /// </summary>
    [Serializable]
    public class ST_SINGLE_MACRO_DATA {
        public int type;
        public int key_code;
        public int scroll_angle;
        public int duration;
    }

    [Serializable]
    public class ST_MACRO_DATA {
        public int macro_id;
        public string macro_name;
        public List<ST_SINGLE_MACRO_DATA> data = new List<ST_SINGLE_MACRO_DATA>();
    }

    /// <summary>
    /// What a mouse key runs when it is set to a macro, stored as JSON in its action_data.
    /// </summary>
    [Serializable]
    public class ST_MACRO_OPTIONS {
        public int macro_id;
    }

    [Serializable]
    public class ST_KEY_DATA {
        public int key;
        public string action_data = "None";
    }

    [Serializable]
    public class ProfileData {
        public List<ST_MACRO_DATA> _macro_data = new List<ST_MACRO_DATA>();
        public List<ST_KEY_DATA> _key_data = new List<ST_KEY_DATA>();

        public int maxMacroId => _macro_data.Select(md => md.macro_id).DefaultIfEmpty(0).Max();

        public ST_MACRO_DATA GetMacroData(int macroId) {
            return _macro_data.Find(md => md.macro_id == macroId);
        }

        public bool ContainsMacro(int macroId) {
            return GetMacroData(macroId) != null;
        }

        public void RemoveMacro(int macroId) {
            _macro_data.RemoveAll(md => md.macro_id == macroId);
        }

        // A key that was never set up has no macro.
        public ST_KEY_DATA GetKeyData(int key) {
            return _key_data.Find(kd => kd.key == key) ?? new ST_KEY_DATA { key = key };
        }
    }
}
