/*
 * Keeps a device's configuration as a flat array of unsigned values whose positions match the
 * ItemNames list a subclass supplies, together with the device it belongs to. Subclasses fill and
 * send the array through ReadFromDevice and WriteToDevice. This class moves the array to and from
 * an INI file, under a section named after the device's DetailedDeviceName, and exposes it by
 * index or by item name.
 */
using System;
using RgbDriverKit;
using ScienceKit;

namespace DeviceSupport
{
    public abstract class DeviceSettings
    {
        /// <summary>
        /// Number of entries in settings; subclasses set it, and the file loops index ItemNames
        /// with it, so it must not exceed the length of ItemNames.
        /// </summary>
        protected int numItems;
        protected RgbDriverKit.Device device;
        /// <summary>
        /// Stays null until a read or load fills it; the indexer and SaveToFile refuse to work
        /// before that.
        /// </summary>
        protected uint[] settings;
        public abstract void ReadFromDevice();
        public abstract void WriteToDevice();
        public virtual void SaveToFile(string Filename)
        {
            if (settings == null)
                throw new InvalidOperationException("Settings not loaded.");
            IniFile ini = new IniFile(Filename);
            for (int i1 = 0; i1 < numItems; i1++)
            {
                ini.WriteUInt(device.DetailedDeviceName, ItemNames[i1], settings[i1]);
            }
        }
        public virtual void LoadFromFile(string Filename)
        {
            // Loading before any read allocates a zeroed array; each key then defaults to its
            // current value, so a key absent from the file leaves the existing value (or 0) in
            // place.
            if (settings == null)
                settings = new uint[numItems];
            IniFile ini = new IniFile(Filename);
            for (int i1 = 0; i1 < numItems; i1++)
            {
                settings[i1] = ini.ReadUInt(device.DetailedDeviceName, ItemNames[i1], settings[i1]);
            }
        }
        public abstract string[] ItemNames { get;}
        public abstract string[] ItemDisplayNames { get;}
        public virtual uint this[int ItemIndex]
        {
            get {
                if (settings == null)
                    throw new InvalidOperationException("Settings not loaded.");
                return settings[ItemIndex];
            }
            set
            {
                if (settings == null)
                    throw new InvalidOperationException("Settings not loaded.");
                settings[ItemIndex] = value;
            }
        }
        public virtual int NumItems { get { return numItems; } }
        public virtual uint GetItem(string ItemName)
        {
            return this[GetItemIndex(ItemName)];
        }
        public virtual void SetItem(string ItemName, uint Value)
        {
            this[GetItemIndex(ItemName)] = Value;
        }
        protected virtual int GetItemIndex(string ItemName)
        {
            // The lookup is an exact, case-sensitive match against ItemNames, and the index found
            // is used directly into settings.
            int i1 = Array.IndexOf(ItemNames, ItemName);
            if (i1 < 0)
                throw new ArgumentException("Settings item '" + ItemName + "' not found.");
            return i1;
        }
    }
}
