/*
 * Groups screen-space points, each with a world X/Z position, a half-size footprint and a kind
 * string, into lists of point indices, keeping only lists of at least a minimum size. Build links
 * points of one kind that lie within a distance of each other, using union-find over a hash grid.
 * BuildBounded splits each of those components into extents capped by a screen and a world
 * diameter. BuildOverlapping grows groups of touching rectangles whose joint bounds stay within
 * limits, folding groups together through parent links. Grid keys include the kind, so points of
 * different kinds are never grouped together.
 */
using System;
using System.Collections.Generic;

namespace MapTracker
{
    /// <summary>
    /// Holds running screen and world bounds of a set of point indices, plus the largest half-width
    /// and half-height seen; Parent is set once the group has been folded into another.
    /// </summary>
    internal sealed class FootprintGroup
    {
        internal readonly List<int> Members = new List<int>();
        internal FootprintGroup Parent;
        internal float MinX, MaxX, MinY, MaxY, MinWorldX, MaxWorldX, MinWorldZ, MaxWorldZ, HalfWidth, HalfHeight;
        /// <summary>
        /// Follows Parent links to the group that now owns this one, repointing each link on the
        /// way back so later lookups take one step.
        /// </summary>
        internal FootprintGroup Root() { if (Parent != null) Parent = Parent.Root(); return Parent ?? this; }
        internal void Add(ClusterPoint point, int id)
        {
            // The first point sets the bounds directly; otherwise the zero-initialised fields
            // would pull the minimum or maximum toward zero.
            if (Members.Count == 0)
            { MinX=MaxX=point.X; MinY=MaxY=point.Y; MinWorldX=MaxWorldX=point.WorldX; MinWorldZ=MaxWorldZ=point.WorldZ; }
            else
            {
                MinX=Math.Min(MinX,point.X); MaxX=Math.Max(MaxX,point.X); MinY=Math.Min(MinY,point.Y); MaxY=Math.Max(MaxY,point.Y);
                MinWorldX=Math.Min(MinWorldX,point.WorldX); MaxWorldX=Math.Max(MaxWorldX,point.WorldX); MinWorldZ=Math.Min(MinWorldZ,point.WorldZ); MaxWorldZ=Math.Max(MaxWorldZ,point.WorldZ);
            }
            // Half sizes only grow, so the screen limit in Fits and CanMerge widens as larger
            // points join.
            HalfWidth=Math.Max(HalfWidth,point.HalfWidth); HalfHeight=Math.Max(HalfHeight,point.HalfHeight); Members.Add(id);
        }
        private bool BoundsFit(float minX, float maxX, float minY, float maxY, float minWorldX, float maxWorldX, float minWorldZ, float maxWorldZ, float screenLimit, float worldLimit)
        {
            // Takes the diagonal of the bounds the join would produce, in screen and in world
            // space, and compares squared lengths so no square root is needed.
            float dx=Math.Max(MaxX,maxX)-Math.Min(MinX,minX), dy=Math.Max(MaxY,maxY)-Math.Min(MinY,minY), dwx=Math.Max(MaxWorldX,maxWorldX)-Math.Min(MinWorldX,minWorldX), dwz=Math.Max(MaxWorldZ,maxWorldZ)-Math.Min(MinWorldZ,minWorldZ);
            return dx*dx+dy*dy<=screenLimit*screenLimit && dwx*dwx+dwz*dwz<=worldLimit*worldLimit;
        }
        internal bool Fits(ClusterPoint point, List<ClusterPoint> points, float gap, float worldLimit)
        {
            // The limit is twice the largest padded footprint: with half sizes 8 and 5 and a gap
            // of 2 it is 2*(2*8+2)=36.
            float screenLimit=2f*(2f*Math.Max(Math.Max(HalfWidth,HalfHeight),Math.Max(point.HalfWidth,point.HalfHeight))+gap);
            if (!BoundsFit(point.X,point.X,point.Y,point.Y,point.WorldX,point.WorldX,point.WorldZ,point.WorldZ,screenLimit,worldLimit))
                return false;
            // Quick reject: the point's gap-padded rectangle lies wholly outside the group's
            // bounds widened by the group's largest half sizes.
            if(point.X+point.HalfWidth+gap<MinX-HalfWidth||point.X-point.HalfWidth-gap>MaxX+HalfWidth||point.Y+point.HalfHeight+gap<MinY-HalfHeight||point.Y-point.HalfHeight-gap>MaxY+HalfHeight)return false;
            // The point fits only if its rectangle, padded by gap, overlaps at least one member's
            // rectangle on both axes.
            foreach(int id in Members){ClusterPoint other=points[id]; if(Math.Abs(point.X-other.X)<=point.HalfWidth+other.HalfWidth+gap && Math.Abs(point.Y-other.Y)<=point.HalfHeight+other.HalfHeight+gap)return true;}
            return false;
        }
        /// <summary>
        /// Checks only the joint bounds; members of the two groups need not touch, because both
        /// groups already touch the point being added.
        /// </summary>
        internal bool CanMerge(FootprintGroup other, float gap, float worldLimit)
        {
            float screenLimit=2f*(2f*Math.Max(Math.Max(HalfWidth,HalfHeight),Math.Max(other.HalfWidth,other.HalfHeight))+gap);
            return BoundsFit(other.MinX,other.MaxX,other.MinY,other.MaxY,other.MinWorldX,other.MaxWorldX,other.MinWorldZ,other.MaxWorldZ,screenLimit,worldLimit);
        }
    }
    /// <summary>
    /// One point to cluster: screen position, world X/Z position, half size of its on-screen
    /// footprint, and a kind string that keeps clusters apart.
    /// </summary>
    internal sealed class ClusterPoint
    {
        internal float X, Y, WorldX, WorldZ, HalfWidth, HalfHeight;
        internal string Kind;
    }
    internal static class ClusterMath
    {
        internal static List<List<int>> BuildOverlapping(List<ClusterPoint> points, float gap, int minimum, float worldLimit)
        {
            // The exception names worldLimit even when the negative gap caused it.
            if(gap<0f||worldLimit<=0f)throw new ArgumentOutOfRangeException("worldLimit");
            // The cell size is at least 1 and at least the largest padded footprint, 2*max(half
            // size)+gap, over all points; each point then searches the 5x5 block of cells around
            // its own.
            float cellSize=1f;
            foreach(ClusterPoint point in points)
                cellSize=Math.Max(cellSize, 2f*Math.Max(point.HalfWidth, point.HalfHeight)+gap);
            int count=points.Count;
            var cells = new Dictionary<Cell, List<FootprintGroup>>();
            var groups = new List<FootprintGroup>();
            var candidates = new HashSet<FootprintGroup>();
            var nearby = new List<FootprintGroup>();
            for(int pointIndex=0;pointIndex<count;pointIndex++)
            {
                ClusterPoint source=points[pointIndex];
                // Floor keeps negative coordinates in the right cell, e.g. X=-0.5 with size 10
                // goes to cell -1, not 0.
                int cx=(int)Math.Floor(source.X/cellSize), cy=(int)Math.Floor(source.Y/cellSize);
                candidates.Clear(); nearby.Clear();
                for(int dx=-2;dx<=2;dx++)
                for(int dy=-2;dy<=2;dy++)
                {
                    var cellKey=new Cell{X=cx+dx,Y=cy+dy,Kind=source.Kind}; List<FootprintGroup> cell;
                    if(!cells.TryGetValue(cellKey,out cell))continue;
                    foreach(FootprintGroup candidateEntry in cell)
                    {
                        // A bucket keeps the group created there even after that group is merged;
                        // Root resolves it to its owner, and candidates stops one root being
                        // tested twice.
                        FootprintGroup candidate=candidateEntry.Root();
                        if(!candidates.Add(candidate))continue;
                        if(candidate.Fits(source,points,gap,worldLimit))nearby.Add(candidate);
                    }
                }
                FootprintGroup target;
                if(nearby.Count==0)
                {
                    // A new group is indexed only in the cell of the point that created it; points
                    // added later are not indexed on their own.
                    target=new FootprintGroup(); groups.Add(target);
                    var key=new Cell{X=cx,Y=cy,Kind=source.Kind}; List<FootprintGroup> bucket;
                    if(!cells.TryGetValue(key,out bucket))cells.Add(key,bucket=new List<FootprintGroup>());
                    bucket.Add(target);
                }
                else target=nearby[0];
                target.Add(source,pointIndex);
                // Other groups that also fit the point are folded into the target only if the
                // joint bounds stay within the limits; the rest stay separate even though they
                // touch the point.
                for(int index=1;index<nearby.Count;index++)
                {
                    FootprintGroup other=nearby[index];
                    if(target.CanMerge(other,gap,worldLimit))
                    {
                        foreach(int id in other.Members)target.Add(points[id],id);
                        // The merged group keeps its Members list and bucket entry but is left out
                        // of the result because Parent is now set.
                        other.Parent=target;
                    }
                }
            }
            var result=new List<List<int>>();
            foreach(FootprintGroup group in groups)
                if(group.Parent==null&&group.Members.Count>=minimum)result.Add(group.Members);
            return result;
        }
        internal static List<List<int>> BuildBounded(List<ClusterPoint> points, float distance, int minimum, float screenDiameter, float worldDiameter)
        {
            // The exception names screenDiameter even when worldDiameter caused it.
            if(screenDiameter<=0f||worldDiameter<=0f)throw new ArgumentOutOfRangeException("screenDiameter");
            var result=new List<List<int>>();
            // Build already drops components smaller than minimum; each remaining component is
            // then split greedily in index order.
            foreach(List<int> component in Build(points,distance,minimum))
            {
                var extents=new List<Extent>();
                foreach(int id in component)
                {
                    Extent target=null;
                    foreach(Extent extent in extents)
                        if(extent.Fits(points[id],points,distance,screenDiameter,worldDiameter)){target=extent;break;}
                    if(target==null){target=new Extent();extents.Add(target);}
                    target.Add(points[id],id);
                }
                // Small pieces are dropped too: with minimum 3, a component split 3+2 yields only
                // the piece of 3.
                foreach(Extent extent in extents)
                    if(extent.Members.Count>=minimum)result.Add(extent.Members);
            }
            return result;
        }
        /// <summary>
        /// Works like FootprintGroup but treats points as centres, so membership uses centre
        /// distance rather than rectangles.
        /// </summary>
        private sealed class Extent
        {
            internal readonly List<int> Members=new List<int>();
            internal float MinX,MaxX,MinY,MaxY,MinWorldX,MaxWorldX,MinWorldZ,MaxWorldZ;
            internal bool Fits(ClusterPoint p, List<ClusterPoint> points, float distance, float screenDiameter, float worldDiameter)
            {
                float dx=Math.Max(MaxX,p.X)-Math.Min(MinX,p.X), dy=Math.Max(MaxY,p.Y)-Math.Min(MinY,p.Y);
                float dwx=Math.Max(MaxWorldX,p.WorldX)-Math.Min(MinWorldX,p.WorldX), dwz=Math.Max(MaxWorldZ,p.WorldZ)-Math.Min(MinWorldZ,p.WorldZ);
                if(dx*dx+dy*dy>screenDiameter*screenDiameter || dwx*dwx+dwz*dwz>worldDiameter*worldDiameter)return false;
                foreach(int id in Members)
                {
                    float ox=p.X-points[id].X, oy=p.Y-points[id].Y;
                    if(ox*ox+oy*oy<=distance*distance)return true;
                }
                return false;
            }
            internal void Add(ClusterPoint p,int i)
            {
                if(Members.Count==0){MinX=MaxX=p.X;MinY=MaxY=p.Y;MinWorldX=MaxWorldX=p.WorldX;MinWorldZ=MaxWorldZ=p.WorldZ;}
                else{MinX=Math.Min(MinX,p.X);MaxX=Math.Max(MaxX,p.X);MinY=Math.Min(MinY,p.Y);MaxY=Math.Max(MaxY,p.Y);MinWorldX=Math.Min(MinWorldX,p.WorldX);MaxWorldX=Math.Max(MaxWorldX,p.WorldX);MinWorldZ=Math.Min(MinWorldZ,p.WorldZ);MaxWorldZ=Math.Max(MaxWorldZ,p.WorldZ);}
                Members.Add(i);
            }
        }
        /// <summary>
        /// Union-find lookup with path halving: each node visited is pointed at its grandparent,
        /// which shortens the chain for later calls.
        /// </summary>
        private static int Root(int[] parents,int index){while(parents[index]!=index){parents[index]=parents[parents[index]];index=parents[index];}return index;}
        /// <summary>
        /// Grid key: the same coordinates with different kind strings are different cells, and null
        /// kinds match each other.
        /// </summary>
        private struct Cell : IEquatable<Cell>
        {
            internal int X, Y;
            internal string Kind;
            public bool Equals(Cell other){return X==other.X&&Y==other.Y&&Kind==other.Kind;}
            public override bool Equals(object other){return other is Cell&&Equals((Cell)other);} 
            public override int GetHashCode(){unchecked{return((X*397)^Y)*397^(Kind==null?0:Kind.GetHashCode());}}
        }
        internal static List<List<int>> Build(List<ClusterPoint> points, float distance, int minimum)
        {
            if(distance<=0f)throw new ArgumentOutOfRangeException("distance");
            int count=points.Count;
            var cells=new Dictionary<Cell,List<int>>();
            var parent=new int[count];
            float squared=distance*distance;
            // Cells of side distance/sqrt(2) have a diagonal equal to distance, so a partner
            // within distance is at most two cells away on each axis, inside the 5x5 scan.
            double cellSize=distance/Math.Sqrt(2.0);
            for(int index=0;index<count;index++)
            {
                parent[index]=index;
                ClusterPoint point=points[index];
                int x=(int)Math.Floor(point.X/cellSize), y=(int)Math.Floor(point.Y/cellSize);
                for(int dx=-2;dx<=2;dx++)
                for(int dy=-2;dy<=2;dy++)
                {
                    Cell key=new Cell{X=x+dx,Y=y+dy,Kind=point.Kind}; List<int> cell;
                    if(!cells.TryGetValue(key,out cell))continue;
                    // Only earlier points are in the grid, so each pair is tested once. Any two
                    // points in one cell are within distance and were already joined, so after the
                    // first match the rest of that cell is skipped.
                    foreach(int other in cell)
                    {
                        float ox=point.X-points[other].X, oy=point.Y-points[other].Y;
                        // Joins the two sets by pointing this point's root at the other point's
                        // root.
                        if(ox*ox+oy*oy<=squared){parent[Root(parent,index)]=Root(parent,other);break;}
                    }
                }
                Cell own=new Cell{X=x,Y=y,Kind=point.Kind}; List<int> bucket;
                if(!cells.TryGetValue(own,out bucket))cells[own]=bucket=new List<int>();
                bucket.Add(index);
            }
            var grouped=new Dictionary<int,List<int>>();
            for(int index=0;index<count;index++)
            {
                int root=Root(parent,index); List<int> group;
                if(!grouped.TryGetValue(root,out group))grouped[root]=group=new List<int>();
                group.Add(index);
            }
            var result=new List<List<int>>();
            // With minimum of 1 or less, every point comes back, singletons included.
            foreach(List<int> group in grouped.Values)if(group.Count>=minimum)result.Add(group);
            return result;
        }
    }
}
