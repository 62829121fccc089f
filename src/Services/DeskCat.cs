namespace PcOptimizer.Services;

/// <summary>The desktop preview groups follow this order.</summary>
public enum DeskCat { Broken, Duplicate, Games, Launchers, Programs, Websites, Installers, Files }
