using System.Collections.Generic;
using UnityEngine;

internal partial class GeometryUpdater
{
    // result of the update
    internal Geometry final = new Geometry();

    // can cg1 be pushed along with cg? records it in push_groups / pending if needed
    bool PushAlong(ComputeGroup cg1, ComputeGroup cg, UnitVector3Int move, bool inertia,
        ref HashSet<ComputeGroup> push_groups, ref Stack<ComputeGroup> pending)
    {
        // A null group is a fixed obstacle, so nothing can push it.
        if (cg1 == null)
            return false;
        if (cg1 == cg)
            return true;
        // An already committed group is compatible only if it moves the same way.
        if (cg1.final_group_done)
        {
            if (cg1.final_group.movement != move)
                return false;    // other object final position won't move equally
            else
                return true;
        }
        else if (inertia && cg1.initial_inertia != move)
            return false;
        // The set starts with cg, so DoPush moves the initiator too.
        if (push_groups == null)
        {
            push_groups = new HashSet<ComputeGroup> { cg };
            pending = new Stack<ComputeGroup>();
        }
        Assert(cg1 != null);
        if (push_groups.Add(cg1))
            pending.Push(cg1);
        return true;
    }
}
