namespace DNAParse.Gather
{
    /// <summary>How much In-Common-With (shared match) data a browser gather collects.</summary>
    public enum IcwSetting
    {
        /// <summary>No ICW gathering.</summary>
        None,
        /// <summary>ICW only while the match list is above the stop cM.</summary>
        Fast,
        /// <summary>Only shared matches with at least the current match's cM.</summary>
        MinCM,
        /// <summary>Every shared match of every match.</summary>
        AllBoolValue,
    }
}
