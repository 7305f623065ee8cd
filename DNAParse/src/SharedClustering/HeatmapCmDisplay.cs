namespace DNAParse.SharedClustering;

/// <summary>How the shared cM between two matches is shown on a direct heat-map cell.</summary>
public enum HeatmapCmDisplay {
    /// <summary>No cM values.</summary>
    Off = 0,
    /// <summary>Same as <see cref="Off"/>.</summary>
    None = Off,
    /// <summary>cM in the cell's tooltip.</summary>
    Tooltip = 1,
    /// <summary>cM written in the cell.</summary>
    InCell = 2,
}
