namespace PcOptimizer.Services;

/// <summary>Ordered by severity: findings are sorted highest first.</summary>
public enum FindingLevel { Ok = 0, Info = 1, Warn = 2, Bad = 3 }
