namespace MapTracker;

// What a map click does to the navigation target (MapTargetGesture.Resolve).
internal enum MapTargetAction { None, Consume, Clear, Place, Expand, Select }
