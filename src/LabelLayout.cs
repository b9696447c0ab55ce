/*
 * Screen-space label layout. Placement shifts labels to reduce overlap, Selection keeps the labels
 * that fit in the given order, and TwoAnchorSelection picks one of two positions per label. All
 * three query a SpatialOverlap grid that holds only boxes already accepted, so earlier labels take
 * priority. The static Place and Choose build a new instance per call, while a reused instance
 * lets Placement and Selection skip work when every box moved by the same amount.
 */
using System;
using System.Collections.Generic;

namespace MapTracker;

internal struct LabelBox {
    internal float X, Y, Width, Height;
    internal LabelBox(float x,float y,float width,float height){X=x;Y=y;Width=width;Height=height;}
}

internal static class LabelLayout {
    /// <summary>
    /// Edges touching the area count as inside.
    /// </summary>
    internal static bool Inside(LabelBox box, LabelBox area)
        => box.X >= area.X && box.Y >= area.Y && box.X + box.Width <= area.X + area.Width &&
           box.Y + box.Height <= area.Y + area.Height;
    internal static LabelBox[] Place(IReadOnlyList<LabelBox> boxes, float gap) => new Placement().Place(boxes, gap);
    internal static bool[] Choose(IReadOnlyList<LabelBox> boxes, float gap) => new Selection().Choose(boxes, gap);
    // Two caller-ordered candidates per label after a reserved box. The preferred one is
    // taken if it fits; otherwise the alternate is tried.
    internal sealed class TwoAnchorSelection {
        LabelBox[] placed;
        SpatialOverlap index;
        int[] choices;
        internal int[] Choose(IReadOnlyList<LabelBox> preferred, IReadOnlyList<LabelBox> alternate, LabelBox viewport, LabelBox reserved, float gap) {
            // Slot 0 of placed holds the reserved box and label i lives at i + 1; the arrays and
            // index are rebuilt only when the label count changes.
            if (choices == null || choices.Length != preferred.Count) { choices=new int[preferred.Count];placed=new LabelBox[preferred.Count+1];index=new(placed,gap); }
            index.Reset(gap); placed[0]=reserved;index.Add(0);
            for(int i=0;i<preferred.Count;i++){
                choices[i]=-1;LabelBox candidate=preferred[i];
                // choices[i] is 0 for preferred, 1 for alternate, and -1 when neither fits in the
                // viewport without overlap.
                if(Inside(candidate,viewport)&&!index.HasOverlap(candidate))choices[i]=0;
                else{candidate=alternate[i];if(Inside(candidate,viewport)&&!index.HasOverlap(candidate))choices[i]=1;}
                if(choices[i]>=0){placed[i+1]=candidate;index.Add(i+1);} // only accepted candidates influence later ones
            }
            return choices;
        }
    }
    // Hot-path variant caching the last greedy pass.
    internal sealed class Selection {
        LabelBox[] previous;
        bool[] selected;
        SpatialOverlap index;
        float previousGap;
        bool cached;
        internal bool[] Choose(IReadOnlyList<LabelBox> boxes, float gap) {
            if(previous==null || previous.Length!=boxes.Count){previous=new LabelBox[boxes.Count];selected=new bool[boxes.Count];index=new(previous,gap);cached=false;}
            // The first box's movement is taken as the shared shift that every other box must
            // match.
            bool reusable=cached&&previousGap==gap; float dx=boxes.Count>0?boxes[0].X-previous[0].X:0,dy=boxes.Count>0?boxes[0].Y-previous[0].Y:0;
            // Reuse requires equal sizes and every box shifted by that amount within .001; a pure
            // translation keeps relative positions, so the old selection still holds.
            for(int i=0;reusable&&i<boxes.Count;i++)reusable=boxes[i].Width==previous[i].Width&&boxes[i].Height==previous[i].Height&&Math.Abs(boxes[i].X-previous[i].X-dx)<.001f&&Math.Abs(boxes[i].Y-previous[i].Y-dy)<.001f;
            // Greedy pass: a box is kept only if it clears every earlier kept box by gap.
            if(!reusable){index.Reset(gap);for(int i=0;i<boxes.Count;i++){previous[i]=boxes[i];selected[i]=!index.HasOverlap(boxes[i]);if(selected[i])index.Add(i);}}
            else for(int i=0;i<boxes.Count;i++)previous[i]=boxes[i];
            cached=true;previousGap=gap;return selected;
        }
    }
    // Hot-path variant that caches placement across frames: while sizes and gap are
    // unchanged and all boxes moved together, the previous placement is only translated;
    // otherwise the search runs again.
    internal sealed class Placement {
        LabelBox[] placed;
        LabelBox[] previousBoxes;
        SpatialOverlap index;
        float previousGap;
        bool hasLayout;
        internal LabelBox[] Place(IReadOnlyList<LabelBox> boxes, float gap) {
            if(placed==null || placed.Length!=boxes.Count){placed=new LabelBox[boxes.Count];previousBoxes=new LabelBox[boxes.Count];index=new(placed,gap);hasLayout=false;}
            // Same reuse test as Selection, comparing against the unshifted inputs in
            // previousBoxes.
            bool reusable=hasLayout&&previousGap==gap; float camDx=boxes.Count>0?boxes[0].X-previousBoxes[0].X:0, camDy=boxes.Count>0?boxes[0].Y-previousBoxes[0].Y:0;
            for(int i=0;reusable&&i<boxes.Count;i++)reusable=boxes[i].Width==previousBoxes[i].Width&&boxes[i].Height==previousBoxes[i].Height
                   &&Math.Abs(boxes[i].X-previousBoxes[i].X-camDx)<0.001f&&Math.Abs(boxes[i].Y-previousBoxes[i].Y-camDy)<0.001f;
            // Each result keeps its offset from its own input: an input moving from (100,50) to
            // (110,45) with its result at (100,80) gives (110,75).
            if(reusable){for(int i=0;i<boxes.Count;i++){placed[i].X=boxes[i].X+(placed[i].X-previousBoxes[i].X);placed[i].Y=boxes[i].Y+(placed[i].Y-previousBoxes[i].Y);previousBoxes[i]=boxes[i];}return placed;}
            index.Reset(gap);
            // Greedy overlap-minimizing layout: each label tries rings of shifted positions.
            for(int current=0;current<boxes.Count;current++){
                LabelBox original=boxes[current],candidate=original,best=original;
                // A box with no overlap keeps its original position and skips the ring search.
                float bestOverlap=index.Overlap(candidate);
                for(int ring=1;bestOverlap>0 && ring<=12;ring++){
                    // Each ring steps one label size plus gap further out, up to 12 rings.
                    float horizontal=(original.Width+gap)*ring,vertical=(original.Height+gap)*ring;
                    for(int shift=0;shift<8;shift++){
                        // The eight shifts try, in order: +v, -v, +h, -h, then the diagonals
                        // (+h,+v), (-h,+v), (+h,-v), (-h,-v).
                        float dx=shift==2||shift==4||shift==6?horizontal:shift>=2?-horizontal:0;
                        float dy=shift==0||shift==4||shift==5?vertical:shift==2||shift==3?0:-vertical;
                        var moved=new LabelBox(original.X+dx,original.Y+dy,original.Width,original.Height);
                        float overlap=index.Overlap(moved);
                        // Strictly less, so on equal overlap the earlier shift or ring wins.
                        if(overlap<bestOverlap)
                        {
                            best=moved;
                            bestOverlap=overlap;
                        }
                        if(bestOverlap==0)
                            break;
                    }
                }
                // If no shift clears all overlap, the least-overlapping position found is used.
                placed[current]=best;
                // Add reads placed[current], so it must follow the assignment.
                index.Add(current);
                previousBoxes[current]=original;
            }
            hasLayout=true;previousGap=gap;return placed;
        }
    }
    // Uniform 128-px grid of placed boxes for overlap queries.
    sealed class SpatialOverlap {
    const float CellSize=128f;
    readonly LabelBox[] placed;
    /// <summary>
    /// seen holds the current query number per box, so a box spanning several cells counts once
    /// without clearing the array for each query.
    /// </summary>
    readonly int[] seen;
    float gap;
    int query;
    readonly Dictionary<long,List<int>> cells=new();
    readonly List<int> neighbors=new();
    readonly Stack<List<int>> bucketPool=new();
    internal SpatialOverlap(LabelBox[] placed,float gap){this.placed=placed;this.gap=gap;seen=new int[placed.Length];}
    internal void Reset(float gap) {
        this.gap = gap;
        foreach (List<int> bucket in cells.Values)
        {
            bucket.Clear();
            bucketPool.Push(bucket);
        }
        cells.Clear();
        Array.Clear(seen, 0, seen.Length);
        query = 0;
    }
    /// <summary>
    /// x fills the high 32 bits and y the low 32 as unsigned, so a negative y does not spill into
    /// x: (1,-1) becomes 0x1_FFFFFFFF.
    /// </summary>
    static long Key(int x,int y)=>((long)x<<32)^(uint)y;
    /// <summary>
    /// Floor puts -1 in cell -1 rather than cell 0.
    /// </summary>
    static int Cell(float position)=>(int)Math.Floor(position/CellSize);
    internal void Add(int id) {
        LabelBox box=placed[id];
        // A box is registered in every cell its gap-extended rectangle touches.
        for(int y=Cell(box.Y);y<=Cell(box.Y+box.Height+gap);y++)
            for(int x=Cell(box.X);x<=Cell(box.X+box.Width+gap);x++)
            {
                long key = Key(x, y);
                List<int> bucket;
                if (!cells.TryGetValue(key, out bucket))
                    cells.Add(key, bucket = bucketPool.Count > 0 ? bucketPool.Pop() : new List<int>());
                bucket.Add(id);
            }
    }
    internal float Overlap(LabelBox candidate) {
        neighbors.Clear();
        // Before the counter would overflow, the stamps are cleared and counting restarts.
        if(query==int.MaxValue){Array.Clear(seen,0,seen.Length);query=0;}query++;
        for(int y=Cell(candidate.Y);y<=Cell(candidate.Y+candidate.Height+gap);y++)
            for(int x=Cell(candidate.X);x<=Cell(candidate.X+candidate.Width+gap);x++)
                if(cells.TryGetValue(Key(x,y),out var bucket))
                    foreach(int id in bucket)if(seen[id]!=query)
                    {
                        seen[id]=query;
                        neighbors.Add(id);
                    }
        // Sorting sums the areas in ascending id order, whichever cell found each box first.
        neighbors.Sort();
        float total=0;foreach(int id in neighbors){LabelBox box=placed[id];
            // Overlap of the two gap-extended rectangles: with gap 2, a candidate spanning x 0..12
            // and a box spanning x 8..20 give width 4.
            float x=Math.Min(candidate.X+candidate.Width+gap,box.X+box.Width+gap)-Math.Max(candidate.X,box.X),
                  y=Math.Min(candidate.Y+candidate.Height+gap,box.Y+box.Height+gap)-Math.Max(candidate.Y,box.Y);
            if(x>0 && y>0)total+=x*y;}return total;
    }
    /// <summary>
    /// Same scan as Overlap, but it returns on the first positive intersection without building the
    /// neighbor list.
    /// </summary>
    internal bool HasOverlap(LabelBox candidate) {
        if(query==int.MaxValue){Array.Clear(seen,0,seen.Length);query=0;}query++;
        // A placed box can sit in several queried cells; each is tested once.
        for(int y=Cell(candidate.Y);y<=Cell(candidate.Y+candidate.Height+gap);y++)
            for(int x=Cell(candidate.X);x<=Cell(candidate.X+candidate.Width+gap);x++)
                if(cells.TryGetValue(Key(x,y),out var bucket))
                    foreach(int id in bucket)if(seen[id]!=query)
                    {
                        seen[id]=query;LabelBox box=placed[id];
                        float width=Math.Min(candidate.X+candidate.Width+gap,box.X+box.Width+gap)-Math.Max(candidate.X,box.X),
                              height=Math.Min(candidate.Y+candidate.Height+gap,box.Y+box.Height+gap)-Math.Max(candidate.Y,box.Y);
                        if(width>0 && height>0 && width*height>0)return true;
                    }
        return false;
    }
    }
}
