namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A list of number buttons, named item, on the owner's UI.
    /// </summary>
    public class CPLLCSDKExtensionUIButtonList {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string item, int number) {
            Owner = owner;
            Item = item;
            Number = number;
        }

        public ICPLLCOwner Owner { get; }
        public string Item { get; }
        public int Number { get; }
    }

    /// <summary>
    /// A button list in which one button is selected at a time.
    /// </summary>
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList {
        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int size, string item, int number)
                : base(owner, item, number) {
            CoverType = coverType;
            Size = size;
        }

        public string CoverType { get; }
        public int Size { get; }
        public string Current { get; private set; }

        public void setMode(string mode) {
            Current = mode;
        }
    }
}
