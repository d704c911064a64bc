/*
 * Exposes the action bound to each input key, button, clap pattern or numbered spot as a static
 * property over the shared UserLocalData.Shortcuts object, with no copy held here. Every getter
 * reads that object directly, so a change made elsewhere through UserLocalData shows up at once.
 * Every setter writes the new value into the same object and then calls
 * UserLocalData.SaveFile("Shortcuts"), so each assignment is saved straight away.
 * ActiveShutterShortcut and ShortcutToEdit are the only members stored in this class, and neither
 * is saved by it.
 */
namespace eldaTor.Models
{
    /// <summary>
    /// A static class, so all screens share one set of bindings; the property names match the
    /// ShortcutToEditOptions members, with "Shortcut" added to the end.
    /// </summary>
    public static class ShortcutsManager
    {
        /// <summary>
        /// The actions a slot can be bound to. Members are numbered by position from zero, so Bell
        /// is 0, None is 20 and AITool is 24.
        /// </summary>
        public enum ShortcutOptions
        {
            Bell,
            Notes,
            Timer,
            Coin,
            Sticks,
            Groups,
            Tallies,
            TimeLost,
            Hearts,
            NoiseMeter,
            MusicBox,
            Displays,
            LeftArrowKey,
            RightArrowKey,
            SpaceBarKey,
            WKey,
            BKey,
            VolumeUp,
            VolumeDown,
            Mirror,
            /// <summary>
            /// None sits in the middle of the list, not first, so a field of this type that has
            /// never been set holds Bell, not None. If these values are saved as numbers, adding or
            /// moving members here would change what settings saved earlier mean.
            /// </summary>
            None,
            Transition,
            BrainBreaks,
            Clock,
            AITool
        }
        /// <summary>
        /// Held only in memory and not written through UserLocalData, so it goes back to its
        /// default, Bell, when the static class is loaded again.
        /// </summary>
        public static ShortcutOptions ActiveShutterShortcut { get; set; }
        //the shortcut we will actually edit
        public enum ShortcutToEditOptions
        {
            /// <summary>
            /// Each member names one input slot, and its counterpart property is this name plus
            /// "Shortcut". For example, ArrowUp goes with UpArrowShortcut, not with UpShortcut.
            /// </summary>
            A,
            B,
            X,
            Y,
            L,
            R,
            Select,
            Up,
            Down,
            Left,
            Right,
            ArrowUp,
            ArrowDown,
            ArrowLeft,
            ArrowRight,
            DoubleClap,
            TripleClap,
            LeftBracket,
            RightBracket,
            ForwardSlash,
            Spot1,
            Spot2,
            Spot3,
            Spot4,
            Spot5,
            Spot6,
            Spot7,
            Spot8,
            Spot9
        }

        /// <summary>
        /// A plain field with no save step, so the choice of slot lasts only while the program
        /// runs. Until it is assigned it holds A, the first member.
        /// </summary>
        public static ShortcutToEditOptions ShortcutToEdit;

        /// <summary>
        /// Every slot property below has the same shape: the getter returns the stored value, and
        /// the setter stores the value and then saves.
        /// </summary>
        public static ShortcutOptions AShortcut
        {
            get
            {

                // Reads the shared object on each call. Nothing is cached here, so the result
                // always matches the current contents of UserLocalData.Shortcuts.
                return UserLocalData.Shortcuts.AShortcut;
            }
            // The old value is not compared with the new one, so assigning a slot's current value
            // still writes the file.
            set
            {
                UserLocalData.Shortcuts.AShortcut = value;
                // The save comes after the write, so the file on disk holds the new value. Setting
                // three slots in a row writes the whole "Shortcuts" file three times.
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions BShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.BShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.BShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions XShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.XShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.XShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions YShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.YShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.YShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        /// <summary>
        /// The double and triple clap slots hold actions from the same ShortcutOptions list as the
        /// button slots, so any action can be bound to either one.
        /// </summary>
        public static ShortcutOptions DoubleClapShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.DoubleClapShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.DoubleClapShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions TripleClapShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.TripleClapShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.TripleClapShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions SelectShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.SelectShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.SelectShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions LShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.LShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.LShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions RShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.RShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.RShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        /// <summary>
        /// UpShortcut and UpArrowShortcut are separate stored values. Changing one leaves the other
        /// as it was, and the same holds for Down, Left and Right.
        /// </summary>
        public static ShortcutOptions UpShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.UpShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.UpShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions DownShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.DownShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.DownShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions LeftShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.LeftShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.LeftShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions RightShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.RightShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.RightShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        /// <summary>
        /// The arrow key slots are read and written in the same way as the button slots.
        /// LeftArrowShortcut reads and writes only its own field.
        /// </summary>
        public static ShortcutOptions LeftArrowShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.LeftArrowShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.LeftArrowShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions RightArrowShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.RightArrowShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.RightArrowShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions UpArrowShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.UpArrowShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.UpArrowShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions DownArrowShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.DownArrowShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.DownArrowShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        /// <summary>
        /// The bracket and forward slash slots follow the same pattern. Each one saves the shared
        /// file when it is assigned.
        /// </summary>
        public static ShortcutOptions LeftBracketShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.LeftBracketShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.LeftBracketShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions RightBracketShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.RightBracketShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.RightBracketShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions ForwardSlashShortcut
        {
            get
            {

                return UserLocalData.Shortcuts.ForwardSlashShortcut;
            }
            set
            {
                UserLocalData.Shortcuts.ForwardSlashShortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }

        /// <summary>
        /// Spot1Shortcut through Spot9Shortcut form one numbered run of nine slots that matches
        /// Spot1 to Spot9 in ShortcutToEditOptions. Adding a tenth spot needs a new enum member, a
        /// new property here and a new field on UserLocalData.Shortcuts.
        /// </summary>
        public static ShortcutOptions Spot1Shortcut
        {
            get
            {

                return UserLocalData.Shortcuts.Spot1Shortcut;
            }
            set
            {
                UserLocalData.Shortcuts.Spot1Shortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions Spot2Shortcut
        {
            get
            {

                return UserLocalData.Shortcuts.Spot2Shortcut;
            }
            set
            {
                UserLocalData.Shortcuts.Spot2Shortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions Spot3Shortcut
        {
            get
            {

                return UserLocalData.Shortcuts.Spot3Shortcut;
            }
            set
            {
                UserLocalData.Shortcuts.Spot3Shortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions Spot4Shortcut
        {
            get
            {

                return UserLocalData.Shortcuts.Spot4Shortcut;
            }
            set
            {
                UserLocalData.Shortcuts.Spot4Shortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions Spot5Shortcut
        {
            get
            {

                return UserLocalData.Shortcuts.Spot5Shortcut;
            }
            set
            {
                UserLocalData.Shortcuts.Spot5Shortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions Spot6Shortcut
        {
            get
            {

                return UserLocalData.Shortcuts.Spot6Shortcut;
            }
            set
            {
                UserLocalData.Shortcuts.Spot6Shortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions Spot7Shortcut
        {
            get
            {

                return UserLocalData.Shortcuts.Spot7Shortcut;
            }
            set
            {
                UserLocalData.Shortcuts.Spot7Shortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        public static ShortcutOptions Spot8Shortcut
        {
            get
            {

                return UserLocalData.Shortcuts.Spot8Shortcut;
            }
            set
            {
                UserLocalData.Shortcuts.Spot8Shortcut = value;
                UserLocalData.SaveFile("Shortcuts");
            }

        }
        /// <summary>
        /// This is the last slot, and with it the properties cover all 29 members of
        /// ShortcutToEditOptions, one each.
        /// </summary>
        public static ShortcutOptions Spot9Shortcut
        {
            get
            {

                return UserLocalData.Shortcuts.Spot9Shortcut;
            }
            set
            {
                UserLocalData.Shortcuts.Spot9Shortcut = value;
                // As with every other setter, the file name passed here is the same "Shortcuts"
                // string, so all slots are saved together in one file.
                UserLocalData.SaveFile("Shortcuts");
            }

        }
    }
}
