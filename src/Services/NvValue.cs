namespace PcOptimizer.Services;

/// <summary>The driver's NVDRS_SETTING_LOCATION; NotSet is Nyra's own marker for an absent setting.</summary>
public enum NvLocation { Current = 0, Global = 1, Base = 2, Default = 3, NotSet = -1 }

/// <summary>A setting as the driver reports it for one profile.</summary>
public sealed record NvValue(uint? Value, NvLocation Location, bool IsPredefined);
