// Pure geometry for placing the group tooltip panel beside its members.
using System;
using System.Collections.Generic;

namespace MapTracker;

internal static class GroupTooltipLayout {
    static float Clamp(float value, float low, float high) => Math.Max(low, Math.Min(high, value));
    /// <summary>
    /// Treats both rectangles as extended by gap on the right and bottom, so true means every
    /// member is at least gap away.
    /// </summary>
    static bool Free(LabelBox panel, IReadOnlyList<LabelBox> members, float gap) {
        foreach (LabelBox box in members) if (panel.X < box.X+box.Width+gap && panel.X+panel.Width+gap > box.X && panel.Y < box.Y+box.Height+gap && panel.Y+panel.Height+gap > box.Y) return false;
        return true;
    }
    /// <summary>
    /// Tries, in order, left of the group centered on the click, then below and above the group,
    /// then a grid search; returns false only when no grid cell is free.
    /// </summary>
    internal static bool TryPlace(IReadOnlyList<LabelBox> members, LabelBox area, float width, float height, float clickedX, float clickedY, float gap, out LabelBox result) {
        // The panel is shrunk to the area, so an oversized panel still gets a position.
        width = Math.Min(width, area.Width); height = Math.Min(height, area.Height); result = default;
        // Nothing can be placed in a zero-size area or panel.
        if (width <= 0f || height <= 0f) return false;
        // Starting from the click point keeps the extents valid when there are no members.
        float occupiedLeft = clickedX, occupiedTop = clickedY, occupiedBottom = clickedY;
        foreach (LabelBox member in members) {
            occupiedLeft = Math.Min(occupiedLeft, member.X);
            occupiedTop = Math.Min(occupiedTop, member.Y);
            occupiedBottom = Math.Max(occupiedBottom, member.Y + member.Height);
        }
        // For example, occupiedLeft 300, gap 8 and width 200 give panelX 92, while Y is clamped
        // into the area.
        float panelX = occupiedLeft-gap-width, panelY = Clamp(clickedY-height*.5f, area.Y, area.Y+area.Height-height);
        LabelBox first=new(panelX,panelY,width,height); if(LabelLayout.Inside(first,area)&&Free(first,members,gap)){result=first;return true;}
        // The clamped X is reused for the below and above candidates.
        panelX = Clamp(panelX,area.X,area.X+area.Width-width);
        foreach (float panelYCandidate in new[]{occupiedBottom+gap,occupiedTop-gap-height}) {
            var nearby=new LabelBox(panelX,panelYCandidate,width,height); if(LabelLayout.Inside(nearby,area)&&Free(nearby,members,gap)){result=nearby;return true;}
        }
        float best = float.MaxValue; // deterministic viewport search: closest first, ties keep the first scanned
        // Five columns by nine rows span the free range of the area, giving 45 candidates scored
        // by squared distance from the first choice.
        for (int column=0;column<=4;column++) for (int row=0;row<=8;row++) {
            var candidate=new LabelBox(area.X+(area.Width-width)*column/4f,area.Y+(area.Height-height)*row/8f,width,height);
            if(!Free(candidate,members,gap)) continue;
            float dx=candidate.X-first.X,dy=candidate.Y-first.Y,score=dx*dx+dy*dy;
            if(score<best){result=candidate;best=score;}
        }
        return best!=float.MaxValue;
    }
    // Keeps a shown panel at the same offset from its anchor while it still fits;
    // otherwise places it anew.
    internal sealed class Placement {
        bool placed;
        LabelBox previous;
        float previousX, previousY;
        internal void Reset() => placed = false;
        internal bool TryPlace(IReadOnlyList<LabelBox> members, LabelBox area, float width, float height,
                float anchorX, float anchorY, float gap, out LabelBox result, bool lockPosition = false) {
            // Translates the previous result by how far the anchor moved since the last placement.
            var moved=new LabelBox(previous.X+anchorX-previousX,previous.Y+anchorY-previousY,Math.Min(width,area.Width),Math.Min(height,area.Height));
            // With lockPosition the kept panel may cover members; it only has to stay inside the
            // area.
            if(placed&&moved.Width>0f&&moved.Height>0f&&LabelLayout.Inside(moved,area)&&(lockPosition||Free(moved,members,gap))) result=moved;
            else if(!GroupTooltipLayout.TryPlace(members,area,width,height,anchorX,anchorY,gap,out result)) return false;
            previous=result;previousX=anchorX;previousY=anchorY;placed=true;return true;
        }
    }
}
