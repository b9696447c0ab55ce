namespace MapTracker;

// Which navigation binding a mouse button completes (MapTargetGesture.BindingAction).
internal enum NavigationBindingAction { None, Select, Share }
