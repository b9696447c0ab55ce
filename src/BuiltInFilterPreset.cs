namespace MapTracker;

// Enum order is the cycling order; names are stored in presets.json deletedBuiltIns.
public enum BuiltInFilterPreset { Default, Gathering, Exploration, Household }
