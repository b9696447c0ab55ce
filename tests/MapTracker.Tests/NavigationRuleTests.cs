/*
 * Checks the navigation rules with literal inputs and no game session: when the player counts as
 * arrived, the signed heading toward a target, and how mouse bindings and map clicks resolve into
 * actions.
 */
using BepInEx.Configuration;
using MapTracker;
using UnityEngine;
using Xunit;

public class NavigationRuleTests
{
    [Fact]
    public void ArrivalNeedsTenMetresHeightUnlessAPointAndNeverCountsInsideOrTeleporting()
    {
        // At 11 m straight above the target the height gap is over ten metres, so only the last
        // flag, the point case in the test's name, lets arrival count.
        Assert.False(NavigationArrival.Reached(new Vector3(0, 11, 0), Vector3.zero, false, false, false));
        Assert.True(NavigationArrival.Reached(new Vector3(0, 11, 0), Vector3.zero, false, false, true));
        // Even at zero distance, setting the third or fourth flag blocks arrival.
        Assert.False(NavigationArrival.Reached(Vector3.zero, Vector3.zero, true, false, false));
        Assert.False(NavigationArrival.Reached(Vector3.zero, Vector3.zero, false, true, false));
    }

    [Fact]
    public void HeadingIsSignedAndFallsBackToThePlayerBody()
    {
        // Results are signed degrees compared to three decimals. Flipping the first vector gives
        // +90 and then -90, and a target straight behind comes out as -180, not 180.
        Assert.Equal(90f, NavigationHeading.Relative(1, 0, 0, 1, 0, 1), 3);
        Assert.Equal(-90f, NavigationHeading.Relative(-1, 0, 0, 1, 0, 1), 3);
        Assert.Equal(-180f, NavigationHeading.Relative(0, 1, 0, 0, 0, -1), 3);
        // This fallback case must come out as exactly 0, compared without any tolerance.
        Assert.Equal(0f, NavigationHeading.Relative(0, 0, 1, 0, 1, 0));
    }

    [Fact]
    public void BindingsMatchEitherAltAndShareWinsOnlyWhileSharing()
    {
        // Select and share use the same Mouse0 plus LeftAlt, so only the sharing flag decides
        // between them. A held RightAlt counts in place of LeftAlt.
        var select = new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftAlt);
        var share = new KeyboardShortcut(KeyCode.Mouse0, KeyCode.LeftAlt);
        System.Func<KeyCode, bool> rightAlt = key => key == KeyCode.RightAlt, none = _ => false;
        Assert.Equal(NavigationBindingAction.Share, MapTargetGesture.BindingAction(select, share, KeyCode.Mouse0, rightAlt, true));
        Assert.Equal(NavigationBindingAction.Select, MapTargetGesture.BindingAction(select, share, KeyCode.Mouse0, rightAlt, false));
        // With no modifier held, or with Mouse1 pressed, nothing matches.
        Assert.Equal(NavigationBindingAction.None, MapTargetGesture.BindingAction(select, share, KeyCode.Mouse0, none, true));
        Assert.Equal(NavigationBindingAction.None, MapTargetGesture.BindingAction(select, share, KeyCode.Mouse1, rightAlt, true));
        // A shortcut of KeyCode.None never matches, even against KeyCode.None.
        Assert.False(MapTargetGesture.Matches(new KeyboardShortcut(KeyCode.None), KeyCode.None, none));
    }

    [Fact]
    public void ClickResolvesToConsumeClearPlaceExpandOrSelect()
    {
        // A false first flag gives None whatever the rest are. With it set, a false second flag
        // gives Consume, and the last three flags then choose Clear, Place, Expand or Select.
        Assert.Equal(MapTargetAction.None, MapTargetGesture.Resolve(false, true, true, false, false));
        Assert.Equal(MapTargetAction.Consume, MapTargetGesture.Resolve(true, false, true, false, false));
        Assert.Equal(MapTargetAction.Clear, MapTargetGesture.Resolve(true, true, false, true, false));
        Assert.Equal(MapTargetAction.Place, MapTargetGesture.Resolve(true, true, false, false, false));
        Assert.Equal(MapTargetAction.Expand, MapTargetGesture.Resolve(true, true, true, false, true));
        Assert.Equal(MapTargetAction.Select, MapTargetGesture.Resolve(true, true, true, false, false));
    }
}
