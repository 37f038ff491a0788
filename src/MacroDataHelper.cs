using System.Collections.Generic;
using UnityEngine;

namespace SPARTA.DataStructure {
    public class MacroData {
        public int Type;
        public KeyCode Key;
        public int Delay;
        public int Scroll;
    }

    /// <summary>
    /// The steps of a recording, in order, before they become rows and profile data.
    /// </summary>
    public class MacroDataHelper {
        readonly List<MacroData> _data = new List<MacroData>();

        public void AddToTail(int type, KeyCode key, int delay, int scroll) {
            _data.Add(new MacroData() { Type = type, Key = key, Delay = delay, Scroll = scroll });
        }

        public int GetCount() {
            return _data.Count;
        }

        public MacroData GetDataElementByIndex(int index) {
            return index >= 0 && index < _data.Count ? _data[index] : null;
        }
    }
}
