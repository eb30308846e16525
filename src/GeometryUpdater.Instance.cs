/*
 * Computes one update of a block geometry, reading initial and filling final. Blocks are gathered
 * into ComputeGroup objects, one per Group, and MoveGroupNow freezes a group at most once, with
 * one movement or a quarter turn; after that no phase can move it. Update runs the phases in
 * order: build indexes and spawn input products, accept outputs, power blocks, weld groups, let
 * pushers, rotators, conveyors and inertia claim movements, freeze the rest, then let eviscerators
 * and millers split or change the moved copies. All phases share the position dictionaries, so
 * cells and groups taken early are closed to later phases.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

internal partial class GeometryUpdater
{
    // initial geometry, before the update
    internal Geometry initial;
    // bounds: bounds of model + bounds from blocks
    Vector3Int bounds_min, bounds_max;

    // static data: all initial blocks, indexed by initial position.
    Dictionary<Vector3Int, Block> initial_blocks_by_pos;
    // all ComputeGroup objects that refer to an initial block position
    Dictionary<Vector3Int, ComputeGroup> compute_groups_by_initial_pos;


    // temporary final data
    // all Blocks in self.final, indexed by final position
    Dictionary<Vector3Int, Block> final_block_and_wall_positions; // every final position, including walls, generic entries
    // all Extension blocks in self.final, indexed by final position
    Dictionary<Vector3Int, Block> final_extension_blocks_positions;
    // temporary data about final rotation, indexed by final position, giving the axis of rotation
    Dictionary<Vector3Int, UnitVector3Int> rotation_axis_by_position;

    // ComputeGroup objects created by initial blocks
    List<ComputeGroup> compute_groups;
    // (ComputeGroups are also given to extensions, indexed by their pusher)
    Dictionary<PusherBlock, ComputeGroup> extension_groups;
    // computed positions of powered blocks
    HashSet<Vector3Int> electricity;

    /// <summary>
    /// Rotators seen in this update, each paired with the rotation state AddFinalRotations writes
    /// at its final position: 26 for one that turns now, 27 for one whose recorded state was 26.
    /// Stays null until the first entry.
    /// </summary>
    List<Tuple<RotatorBlock, int>> turning_rotators;
    /// <summary>
    /// Kind-9 product blocks spawned by an input in this update, or null when none were spawned;
    /// ApplyWelders welds each of them to touching product blocks of the same kind.
    /// </summary>
    List<ProductBlock> input_metal_blocks;

    // ------------------------------------------------------------

    PusherBlock GetPusherBlock(PusherExtensionBlock b1)
    {
        // The pusher sits either on the extension's own cell, when retracted (the second pass in
        // MakeComputeGroups leaves that cell to the pusher), or one step behind it along
        // rotation.back, when extended. The dictionary indexer throws KeyNotFoundException if
        // nothing is registered at a probed cell.
        PusherBlock pb;
        if ((pb = initial_blocks_by_pos[b1.position] as PusherBlock) != null)
            return pb;
        if ((pb = initial_blocks_by_pos[b1.position + b1.rotation.back] as PusherBlock) != null)
            return pb;
        throw new Exception("no pusher from pusherextensionblock");
    }

    ComputeGroup GetPusherExtensionGroup(PusherBlock b1)
    {
        ComputeGroup cg;
        // cg stays null when the pusher's extension has no group. PushAlong fails on null, so such
        // a pusher blocks pushes of its group; ApplyPushers skips it and SendOutputs and
        // ApplyRotators treat it as an error.
        extension_groups.TryGetValue(b1, out cg);
        return cg;
    }

    bool WantsToExtend(PusherBlock b)
    {
        // Power toggles the wish: a plain pusher wants to extend when its cell is powered, a
        // BlockerBlock when it is not. Example: an unpowered blocker gives false != true, so true.
        return electricity.Contains(b.position) != (b is BlockerBlock);
    }

    bool IsExtended(PusherBlock pb, PusherExtensionBlock peb)
    {
        // A retracted extension shares its pusher's cell, so any difference in position means
        // extended.
        return pb.position != peb.position;
    }

    void Assert(bool cond)
    {
        // A plain Exception is thrown, so a broken invariant aborts the whole update.
        if (!cond)
            throw new Exception("Assertion failed in GeometryUpdater");
    }

    bool CanMoveFrom(Block b, UnitVector3Int movement, out ComputeGroup rec_push)
    {
        // The movement must test true as a condition, the same test PushAllowed applies with !move
        // before calling here.
        Assert(movement);
        rec_push = null;
        // Any final entry blocks the move: walls and ungrouped blocks are stored as null, and
        // frozen groups store their copies, so the cell is taken by something whose place is
        // settled.
        if (final_block_and_wall_positions.ContainsKey(b.position + movement))
        {
            // wall or block at the final location
            return false;
        }

        // obstacle?
        UnitVector3Int rot_axis;
        // Cells swept by a rotation in this update are locked with its axis; entering one is
        // refused only when the movement is parallel to that axis, i.e. the dot product is
        // nonzero.
        if (rotation_axis_by_position != null &&
            rotation_axis_by_position.TryGetValue(b.position + movement, out rot_axis) &&
            UnitVector3Int.Dot(movement, rot_axis) != 0)
            return false;    // moving past a rotating block

        Block b2;
        // A cell that held no initial block is free, since its final state was already checked
        // above.
        if (!initial_blocks_by_pos.TryGetValue(b.position + movement, out b2))
            return true;

        // The destination is occupied in the initial state; rec_push receives the occupant's
        // group, or null for an ungrouped block, and the caller must push it along, which fails on
        // null.
        compute_groups_by_initial_pos.TryGetValue(b.position + movement, out rec_push);
        return false;
    }

    bool PushAllowed(ComputeGroup cg, UnitVector3Int move, out HashSet<ComputeGroup> out_push_groups, bool inertia = false)
    {
        out_push_groups = null;
        // A group frozen by an earlier phase or call cannot move again.
        if (!move || cg.final_group_done)
            return false;    // cannot push cg in that direction, either because it is already done or because the movement is impossible

        // the effect of this pushing could push many other blocks
        // we have a stack of all those blocks that we visit

        HashSet<ComputeGroup> push_groups = null;
        // pending holds groups still to scan; push_groups holds every group collected so far.
        // PushAlong creates both on the first extra group and seeds push_groups with the starting
        // cg.
        Stack<ComputeGroup> pending = null;
        while (true)
        {
            Assert(!cg.final_group_done);  // should be pruned by callers
            // Each block adds its constraints: a pusher drags its extension's group, an extension
            // drags its pusher's group unless the move is the one the pusher is about to make, and
            // every block must find its destination free or push whatever is there.
            foreach (Block b in cg.initial_blocks)
            {
                PusherBlock pb;
                PusherExtensionBlock peb;
                if ((pb = b as PusherBlock) != null)
                {
                    ComputeGroup ceg = GetPusherExtensionGroup(pb);
                    // A pusher whose extension has no group gets null here and fails the whole
                    // push.
                    if (!PushAlong(ceg, cg, move, inertia, ref push_groups, ref pending))
                        return false; // oopsidaisy, we can't move!
                }
                else if ((peb = b as PusherExtensionBlock) != null)
                {
                    // ext_th_dir is the way the extension would travel next: forward while
                    // retracted, back while extended. When extended, extend is flipped to mean
                    // wants to retract. Example: extended plain pusher, unpowered: extend false,
                    // flipped to true, ext_th_dir back.
                    var pb2 = GetPusherBlock(peb);
                    bool extend = WantsToExtend(pb2);
                    UnitVector3Int ext_th_dir;
                    if (IsExtended(pb2, peb))
                    {
                        ext_th_dir = b.rotation.back;
                        extend = !extend;
                    }
                    else
                        ext_th_dir = b.rotation.forward;

                    // When the move equals that travel, the pusher's group need not follow. A
                    // retraction moves the extension into its pusher's cell, so the block check is
                    // skipped; an extension going forward still falls through to the general check
                    // below.
                    if (move == ext_th_dir && extend)
                    {
                        // elongation done in the forward direction, so allow it only if there is nothing blocking
                        // the front but the pusher block itself
                        if (ext_th_dir == b.rotation.back)
                            continue;    // because in that case it is automatically allowed
                    }
                    else
                    {
                        ComputeGroup pusher_cg;
                        compute_groups_by_initial_pos.TryGetValue(pb2.position, out pusher_cg);
                        // Otherwise extension and pusher move as one, so the pusher's group is
                        // pushed along too.
                        if (!PushAlong(pusher_cg, cg, move, inertia, ref push_groups, ref pending))
                            return false;
                    }
                }

                // general case
                ComputeGroup rec_push;
                // The blocked case only fails if the occupant's group cannot be taken along.
                if (!CanMoveFrom(b, move, out rec_push) &&
                    !PushAlong(rec_push, cg, move, inertia, ref push_groups, ref pending))
                    return false;
            }

            // if we did not push any other ComputeGroup, then we know we can push 'cg' in that direction
            if (push_groups == null)
                return true;

            // push_groups is non-null from here on; popped groups are scanned with the same rules
            // until pending is empty, and the returned set then includes the starting group.
            if (pending.Count == 0)
                break;
            cg = pending.Pop();
        }

        out_push_groups = push_groups;
        return true;
    }

    /// <summary>
    /// Relies on push_groups from a PushAllowed call with no MoveGroupNow in between, because the
    /// check reads the final maps that every freeze changes. A null set means cg moves alone.
    /// </summary>
    void DoPush(ComputeGroup cg, UnitVector3Int move, HashSet<ComputeGroup> push_groups)
    {
        // should be called just after checking "PushAllowed"
        if (push_groups == null)
        {
            MoveGroupNow(cg, move);
        }
        else
        {
            foreach (ComputeGroup rcg in push_groups)
                MoveGroupNow(rcg, move);
        }
    }

    /// <summary>
    /// A blocked push changes nothing; the group stays free for later phases.
    /// </summary>
    void Push(ComputeGroup cg, UnitVector3Int move, bool inertia = false)
    {
        HashSet<ComputeGroup> push_groups;
        if (PushAllowed(cg, move, out push_groups, inertia))
            DoPush(cg, move, push_groups);
    }

    /// <summary>
    /// Freezes cg: copies each initial block into final with the movement applied, registers the
    /// copies in the final maps and marks the group done. With act_block (ApplyRotators passes zero
    /// movement) each copy may be repositioned, and the initial-to-final map is kept in
    /// final_movement for FinalMovement.
    /// </summary>
    void MoveGroupNow(ComputeGroup cg, UnitVector3Int move, Action<Block> act_block = null)
    {
        Group grp = cg.final_group;
        if (cg.final_group_done)
        {
            // A second freeze with the same movement is a no-op; a different one fails.
            Assert(grp.movement == move);  // cannot move twice a ComputeGroup in different directions
            return;
        }

        grp.movement = move;
        cg.final_group_done = true;
        if (act_block != null)
            cg.final_movement = new Dictionary<Vector3Int, Vector3Int>();

        foreach (Block b in cg.initial_blocks)
        {
            // Dup1 supplies the copy; act_block runs before the copy is added and indexed, so the
            // registered cell is the rotated one.
            var b1 = (Block)b.Dup1();
            b1.position = b.position + move;
            b1.rotation = b.rotation;
            b1.group = grp;

            if (act_block != null)
            {
                act_block(b1);
                cg.final_movement[b.position] = b1.position;
            }

            final.blocks.Add(b1);

            Block otherblock;
            if (b1 is PusherExtensionBlock)
            {
                // Extensions are also kept in their own map because an extension can share a cell
                // with its pusher; ApplyEviscerators looks copies up there.
                final_extension_blocks_positions.Add(b1.position, b1);

                // check there is no collision with another block
                if (final_block_and_wall_positions.TryGetValue(b1.position, out otherblock))
                {
                    // An extension may land on a pusher's cell or a null entry; it then leaves
                    // that entry untouched, so the pusher keeps the shared cell in the main map.
                    Assert((otherblock is PusherBlock) || otherblock == null);
                    continue;
                }
            }
            else
            {
                // Any other block may only land on an existing entry if it is a pusher meeting an
                // extension or a null entry; it then takes the cell.
                if (final_block_and_wall_positions.TryGetValue(b1.position, out otherblock))
                    Assert((b1 is PusherBlock) && ((otherblock is PusherExtensionBlock) || otherblock == null));
            }
            final_block_and_wall_positions[b1.position] = b1;
        }
    }

    //----------------------------------------------------------------------
    //    Main part of UpdateGeometry

    void MakeComputeGroups()
    {
        // Must run first in each update, since it creates every index the later phases read.
        // final.walls is the same object as initial.walls.
        final.walls = initial.walls;
        final_block_and_wall_positions = new Dictionary<Vector3Int, Block>();
        final_extension_blocks_positions = new Dictionary<Vector3Int, Block>();
        initial_blocks_by_pos = new Dictionary<Vector3Int, Block>();
        var extension_blocks = new List<Tuple<PusherExtensionBlock, ComputeGroup>>();
        compute_groups_by_initial_pos = new Dictionary<Vector3Int, ComputeGroup>();

        var map_compute_groups = new Dictionary<Group, ComputeGroup>();     // initial group -> ComputeGroup
        // Registers one block: widens the bounds, then either puts an ungrouped block straight
        // into final as a fixed obstacle, or adds it to the ComputeGroup of its Group, created on
        // first sight with a fresh final Group and the old movement as inertia. Returns that group
        // or null.
        ComputeGroup add_block(Block block)
        {
            var pos = block.position;

            bounds_min = Vector3Int.Min(bounds_min, pos);
            bounds_max = Vector3Int.Max(bounds_max, pos);

            ComputeGroup cg;
            if (block.group == null)
            {
                final.blocks.Add(block);
                final_block_and_wall_positions[pos] = null;  // an obstacle from now on
                cg = null;
            }
            else
            {
                if (!map_compute_groups.TryGetValue(block.group, out cg))
                    map_compute_groups[block.group] = cg = new ComputeGroup
                    {
                        initial_inertia = block.group.movement,
                        final_group = new Group(),
                    };
                cg.initial_blocks.Add(block);
            }

            PusherExtensionBlock peb;
            if ((peb = block as PusherExtensionBlock) != null)
            {
                // Extensions are indexed in the second pass below, after every other block, so a
                // retracted extension never displaces its pusher in initial_blocks_by_pos.
                extension_blocks.Add(Tuple.Create(peb, cg));
                // don't set cg because we need to compute them in two passes
            }
            else
            {
                initial_blocks_by_pos.Add(pos, block);
                if (cg != null)
                    compute_groups_by_initial_pos.Add(pos, cg);
            }
            return cg;
        }

        // bounds start from the bounds of the model
        bounds_min = initial.settings.model_bounds_min;
        bounds_max = initial.settings.model_bounds_max;

        FixedGeometrySettings settings;

        // Each wall becomes a null final entry, so CanMoveFrom refuses it.
        foreach (Vector3Int wall in final.walls.Keys)
        {
            final_block_and_wall_positions.Add(wall, null);
        }

        foreach (Block block in initial.blocks)
            add_block(block);

        //
        // Compute new groups when inserting extensions
        //
        extension_groups = new Dictionary<PusherBlock, ComputeGroup>();
        // An extension gets its cell only if no other block holds it, which is the extended case;
        // every grouped extension registers its group under its pusher either way.
        foreach (var tup in extension_blocks)
        {
            var peb = tup.Item1;
            var cg = tup.Item2;
            var peb_pos = peb.position;
            if (!initial_blocks_by_pos.ContainsKey(peb_pos))
            {
                initial_blocks_by_pos.Add(peb_pos, peb);
                if (cg != null)
                    compute_groups_by_initial_pos.Add(peb_pos, cg);
            }
            if (cg != null)
            {
                var pb = GetPusherBlock(peb);
                extension_groups[pb] = cg;
            }
        }
        extension_blocks = null;

        // The number of distinct Groups met among blocks must equal the length of
        // initial.ordered_groups, and the lookup below throws for a listed Group no block used.
        // compute_groups follows that order, which is the order later phases iterate.
        Assert(map_compute_groups.Count == initial.ordered_groups.Count);

        // result of this function:
        compute_groups = new List<ComputeGroup>(initial.ordered_groups.Count);
        foreach (Group grp in initial.ordered_groups)
            compute_groups.Add(map_compute_groups[grp]);

        // merge groups from inputs
        settings = initial.settings;
        final.settings = settings;
        // One counter per input, rebuilt each update from the previous values.
        final.current_input_counters = new long[settings.inputs.Length];
        for (int i = 0; i < final.current_input_counters.Length; i++)
        {
            FixedGeometrySettings.Input inp = settings.inputs[i];
            long counter;
            // On the first update a counter starts at 0, or at denominator - step when any product
            // is kind 9, so after adding step it equals denominator. Example: denominator 4, step
            // 1: 3 + 1 = 4 > 0.
            if (initial.current_input_counters == null)
            {
                // counters start at zero, but inputs of metal produce on the first update
                counter = 0;
                if (inp.input_product.Any(block => block.kind == 9))
                {
                    counter = inp.denominator - inp.step;
                }
            }
            else
            {
                counter = initial.current_input_counters[i];
            }

            counter += inp.step;

            // A positive counter fires. Example: step 1, denominator 4, counter 0: 0 + 1 = 1 fires
            // and leaves -3; the next updates give -2, -1, 0 without firing and 1 fires again. If
            // a product cell is occupied, nothing spawns and the counter keeps its positive value,
            // so it retries each update.
            if (counter > 0)
            {
                if (!inp.input_product.Any(block => initial_blocks_by_pos.ContainsKey(block.position)))
                {
                    counter -= inp.denominator;
                    ComputeGroup first_cg = null;
                    foreach (var block in inp.input_product)
                    {
                        // Products enter through add_block, so they are indexed and moved like any
                        // other initial block in this same update.
                        ComputeGroup cg = add_block(block);
                        if (block.kind == 9)
                        {
                            if (input_metal_blocks == null)
                                input_metal_blocks = new List<ProductBlock>();
                            input_metal_blocks.Add(block);
                        }
                        first_cg = cg;      // some cg != null
                    }
                    Assert(first_cg != null);
                    // Only the group of the last product block is appended, after the ordered
                    // groups, and it must be non-null.
                    compute_groups.Add(first_cg);
                }
            }
            final.current_input_counters[i] = counter;
        }
    }

    /// <summary>
    /// Each group retries its previous movement. inertia=true makes PushAlong refuse any free group
    /// whose own inertia differs, so a moving group only carries groups already moving the same
    /// way. Zero inertia fails the !move test in PushAllowed.
    /// </summary>
    void ApplyInertia()
    {
        // first try to move in the direction of the last movement
        foreach (ComputeGroup cg in compute_groups)
            Push(cg, cg.initial_inertia, true);
    }

    /// <summary>
    /// Afterwards every group left in compute_groups is frozen, which ApplyEviscerators relies on
    /// when it reads final movements.
    /// </summary>
    void AddImmobileGroups()
    {
        // merge the ComputeGroups that have not been able to move
        foreach (ComputeGroup cg in compute_groups)
            if (!cg.final_group_done)
                MoveGroupNow(cg, UnitVector3Int.zero);
    }

    /// <summary>
    /// Blocks come in the order of initial.blocks, so that order decides which of several pushers,
    /// rotators or conveyors acting on one group freezes it first.
    /// </summary>
    IEnumerable<T> EnumInitialBlocks<T>() where T : Block
    {
        return initial.blocks.OfType<T>();
    }

    bool ComputeGroupByInitialPos(Vector3Int position, out ComputeGroup cg)
    {
        return compute_groups_by_initial_pos.TryGetValue(position, out cg);
    }

    /// <summary>
    /// Two passes: the first sums, per carried group, the directions of conveyors that can move it;
    /// the second pushes each group along one axis.
    /// </summary>
    void ApplyConveyors()
    {
        var conveyors_by_group = new Dictionary<ComputeGroup, ConveyorSummary>();
        foreach (var block in EnumInitialBlocks<ConveyorBlock>())
        {
            // The load is the group whose initial block sits on the conveyor's up side; frozen
            // groups are skipped.
            var pos = block.position + block.rotation.up;
            ComputeGroup cg;
            if (!ComputeGroupByInitialPos(pos, out cg) || cg.final_group_done)
                continue;
            ConveyorSummary summary;
            if (!conveyors_by_group.TryGetValue(cg, out summary))
            {
                conveyors_by_group[cg] = summary = new ConveyorSummary();
            }
            var step = block.rotation.forward;
            // Per group, bit d of computed_mask marks direction d as tested and bit d+8 as
            // blocked, so each direction is tested once however many conveyors share it. Example:
            // direction byte 2 sets bit 4 (value 4) when tested and value 1024 when blocked.
            int step_bit = 1 << step.ToByte();
            ComputeGroup cg2;
            if ((summary.computed_mask & step_bit) == 0)
            {
                summary.computed_mask |= step_bit;
                HashSet<ComputeGroup> push_groups;
                if (!PushAllowed(cg, step, out push_groups))
                {
                    summary.computed_mask |= step_bit << 8;
                    continue;
                }
                summary.pushes[step.ToByte()] = push_groups;
            }
            else if ((summary.computed_mask & (step_bit << 8)) != 0)
            {
                continue;
            }
            // A conveyor that belongs to the carried group, or to a group dragged along with it,
            // would move with its load, so it adds nothing. When the cached set is null only the
            // load itself moves.
            if (ComputeGroupByInitialPos(block.position, out cg2))
            {
                var push_groups = summary.pushes[step.ToByte()];
                if (push_groups == null ? cg2 == cg : push_groups.Contains(cg2))
                    continue;
            }
            // Directions add up: two conveyors along +z and one along +x give (1, 0, 2); opposite
            // conveyors cancel.
            summary.push += step;
        }

        foreach (ComputeGroup cg in compute_groups)
        {
            ConveyorSummary summary;
            if (!conveyors_by_group.TryGetValue(cg, out summary))
                continue;
            // Any group resting on a conveyor loses its inertia, even when the sum is zero or
            // every push fails, so ApplyInertia leaves it alone.
            cg.initial_inertia = UnitVector3Int.zero;
            var d = summary.push;
            // Axes are tried y, then z, then x; the first successful Push freezes the group, so
            // later axes fail in PushAllowed. Example: (1, 0, 2) moves +z if possible, otherwise
            // +x, never diagonally.
            if (d.y != 0)
            {
                Push(cg, d.y > 0 ? UnitVector3Int.up : UnitVector3Int.down);
            }
            if (d.z != 0)
            {
                Push(cg, d.z > 0 ? UnitVector3Int.forward : UnitVector3Int.back);
            }
            if (d.x != 0)
            {
                Push(cg, d.x > 0 ? UnitVector3Int.right : UnitVector3Int.left);
            }
        }
    }

    void AddOrderedGroups()
    {
        // Runs last, after ApplyEviscerators has replaced split groups in compute_groups.
        final.ordered_groups = compute_groups.Select(cg => cg.final_group).ToList();
    }

    void ApplyWelders()
    {
        ComputeGroup cg1 = null;
        HashSet<ComputeGroup> removed = null;

        // Merges the group at from_position+step into cg1; false when cg1 or the neighbour has no
        // group or both are already one. The smaller block list is appended to the larger, and
        // since cg1 is captured, after a swap it names the surviving group for later calls.
        bool connect(Vector3Int from_position, UnitVector3Int step)
        {
            // merge the cg at the initial position from_position+step with cg1
            if (cg1 == null)
                return false;
            ComputeGroup cg2;
            ComputeGroupByInitialPos(from_position + step, out cg2);
            if (cg2 == null || cg2 == cg1)
                return false;

            // merge the lists but not move them yet
            if (removed == null)
                removed = new HashSet<ComputeGroup>();

            var v = cg1.initial_inertia;
            var v2 = cg2.initial_inertia;
            if (cg1.initial_blocks.Count < cg2.initial_blocks.Count)
            {
                // small-to-large trick
                var tmp = cg1;
                cg1 = cg2;
                cg2 = tmp;
            }

            // The absorbed group is emptied and collected in removed, then dropped from
            // compute_groups at the end of ApplyWelders.
            removed.Add(cg2);
            cg1.initial_blocks.AddRange(cg2.initial_blocks);
            // Only index entries that still name the absorbed group are redirected; a retracted
            // extension has no entry of its own, its cell belonging to the pusher.
            foreach (Block b in cg2.initial_blocks)
            {
                ComputeGroup xcg;
                if (compute_groups_by_initial_pos.TryGetValue(b.position, out xcg) && xcg == cg2)
                    compute_groups_by_initial_pos[b.position] = cg1;
                else
                {
                    // was an extension that never moved
                    Assert((b is PusherExtensionBlock) || xcg == cg1);
                }
            }
            // Inertia survives only if both agreed. Example: +x and +x give +x; +x and zero give
            // zero.
            if (v == v2)
                cg1.initial_inertia = v;
            else
                cg1.initial_inertia = UnitVector3Int.zero;
            cg2.final_group = null;
            cg2.initial_blocks = null;

            return true;
        }

        var weld_positions = new Dictionary<Vector3Int, UnitSet>();
        // Each kind-9 product spawned in this update is welded to every adjacent product of the
        // same kind; cg1 is set to its group first, and connect does nothing if that is null.
        if (input_metal_blocks != null)
        {
            foreach (ProductBlock metal in input_metal_blocks)
            {
                var position = metal.position;
                ComputeGroupByInitialPos(position, out cg1);
                foreach (UnitVector3Int step in UnitVector3Int.steps)
                {
                    Block b;
                    if (initial_blocks_by_pos.TryGetValue(position + step, out b))
                    {
                        if (b is ProductBlock productB && productB.kind == metal.kind)
                        {
                            connect(position, step);
                        }
                    }
                }
            }
        }

        foreach (var block in EnumInitialBlocks<WelderBlock>())
        {
            // A welder acts on the cell below it, its weld set starting with the welder's up
            // direction. Cells with a final entry (wall, ungrouped block, frozen group) or holding
            // an extension are skipped.
            var weld = new UnitSet(block.rotation.up);
            var pos = block.position + block.rotation.down;
            if (!final_block_and_wall_positions.ContainsKey(pos))
            {
                Block block2;
                if (!initial_blocks_by_pos.TryGetValue(pos, out block2) || !(block2 is PusherExtensionBlock))
                {
                    UnitSet us;
                    if (weld_positions.TryGetValue(pos, out us))
                    {
                        weld_positions[pos] = us | weld;
                        // the position is already known, all merging is already done
                    }
                    else
                    {
                        // if this is abutting another cg, make a pair
                        ComputeGroupByInitialPos(pos, out cg1);
                        // A new weld cell is joined with welded neighbours recorded earlier, so
                        // each adjacent pair is handled once, when its second cell arrives; only
                        // that cell records the direction. A successful merge records the shared
                        // face and plays a sound at its centre, half a step from the cell.
                        foreach (UnitVector3Int step in UnitVector3Int.steps)
                        {
                            if (weld_positions.ContainsKey(pos + step))
                            {
                                weld |= new UnitSet(step);
                                if (connect(pos, step))
                                {
                                    final.welding_surfaces.Add(new Geometry.Surface3Int
                                    {
                                        position = pos,
                                        direction = step,
                                    });
                                    SoundEffect(Geometry.Fx.Weld, (Vector3)(pos) + 0.5f * (Vector3)(Vector3Int)step);
                                }
                            }
                        }
                        weld_positions.Add(pos, weld);
                    }
                }
            }
        }

        // welding lines
        var weld_lines = new List<Vector3>();
        var weld_line_widths = new List<int>();
        // A cell is drawn if its set has several directions or a welded neighbour points back at
        // it. It adds its centre point and, per direction in its set, a point one step away plus
        // the index pair of that segment to weld_line_widths.
        foreach (KeyValuePair<Vector3Int, UnitSet> kv in weld_positions)
        {
            var position = kv.Key;
            var weld = kv.Value;
            if (weld.Multiple() || UnitVector3Int.steps.Any(step =>
            {
                UnitSet weld1;
                return weld_positions.TryGetValue(position + step, out weld1) && weld1.Contains(-step);
            }))
            {
                int count_point = weld_lines.Count;
                weld_lines.Add((Vector3)position);
                foreach (UnitVector3Int step in UnitVector3Int.steps)
                    if (weld.Contains(step))
                    {
                        weld_line_widths.Add(count_point);
                        weld_line_widths.Add(weld_lines.Count);
                        weld_lines.Add((Vector3)(position + step));
                    }
            }
        }
        final.weld_mesh = new Geometry.LineMesh(weld_lines, weld_line_widths);
        if (removed != null)
            DropItems(compute_groups, removed);
    }

    /// <summary>
    /// Stable in-place compaction in one pass, then the tail is trimmed. Example: [a, b, c, d]
    /// dropping {b, d} leaves k = 2 and RemoveRange(2, 2) gives [a, c]. Items of the set absent
    /// from the list are ignored.
    /// </summary>
    static void DropItems<T>(List<T> lst, HashSet<T> items_to_drop)
    {
        // drop the items from the list, at least the ones that are found in it
        int k = 0;
        int sz = lst.Count;
        for (int i = 0; i < sz; i++)
        {
            var x = lst[i];
            if (!items_to_drop.Contains(x))
            {
                lst[k++] = x;
            }
        }
        lst.RemoveRange(k, sz - k);
    }

    /// <summary>
    /// Lazy: each item is yielded as is or replaced by its list, and an empty list removes it. The
    /// bound is read once at the start; the caller materialises the result with ToList before
    /// assigning it back to the list's own field.
    /// </summary>
    static IEnumerable<T> ListWithReplacement<T>(List<T> lst, Dictionary<T, List<T>> items_replacement)
    {
        // all items in 'lst', replacing them individually if found as a key in items_replacement by 0 or more new items
        int end = lst.Count;
        for (int i = 0; i < end; i++)
        {
            var x = lst[i];
            List<T> rep_x;
            if (!items_replacement.TryGetValue(x, out rep_x))
            {
                yield return x;
            }
            else
            {
                foreach (var y in rep_x)
                {
                    yield return y;
                }
            }
        }
    }

    void PropagateElectricity()
    {
        // Conduits newly powered whose neighbours and beam are still to be processed.
        Stack<Block> pending = new Stack<Block>();

        // A cell counts as occupied if it has a final entry (wall, ungrouped block or frozen copy)
        // or a non-extension initial block; sensors and beams test it.
        bool Detect(Vector3Int pos)
        {
            Block otherblock;
            return final_block_and_wall_positions.ContainsKey(pos) ||
                (initial_blocks_by_pos.TryGetValue(pos, out otherblock) && !(otherblock is PusherExtensionBlock));
        }

        // The block at pos receives power arriving from -step, the side facing the source, and may
        // refuse through ReceiveElectricity. With limit_to_conduit only conduits are powered.
        // HashSet.Add returning false stops revisits, so the flood ends even around loops of
        // conduits.
        void _GiveElectricity(Vector3Int pos, UnitVector3Int step, bool limit_to_conduit)
        {
            Block block;
            if (initial_blocks_by_pos.TryGetValue(pos, out block))
            {
                // activate the block
                if (block.ReceiveElectricity(-step))
                {
                    if (limit_to_conduit && !(block is ConduitBlock))
                        return;
                    if (electricity.Add(pos))
                    {
                        if (block is ConduitBlock)
                            pending.Push(block);
                    }
                }
            }
        }

        // initial electricity
        electricity = final.electricity;

        // sensors that detect something are powered and power their neighbours
        var lines = new List<Vector3>();
        var line_widths = new List<int>();
        // electricity is the same set as final.electricity, so powered cells go straight into the
        // result, where WantsToExtend later reads them. A sensor with an occupied cell in front is
        // powered and powers its five other neighbours if they accept.
        foreach (var sensor in EnumInitialBlocks<SensorBlock>())
        {
            if (Detect(sensor.position + sensor.rotation.forward))
            {
                electricity.Add(sensor.position);
                foreach (var p in UnitVector3Int.steps)
                    if (p != sensor.rotation.forward)
                        _GiveElectricity(sensor.position + p, p, false);
            }
        }

        // propagate through conduits, each powered conduit also casting a beam forward
        while (pending.Count > 0)
        {
            // A conduit plays the laser sound only if its cell before the previous update's move,
            // found by subtracting its group's inertia, was unpowered in initial.electricity.
            // Example: a conduit now at (3,0,0) with inertia +x is looked up at (2,0,0).
            var block = pending.Pop();
            Vector3Int pos = block.position;
            var initial_pos = pos;
            ComputeGroup cg;
            if (ComputeGroupByInitialPos(pos, out cg))
            {
                initial_pos -= cg.initial_inertia;
            }
            if (!initial.electricity.Contains(initial_pos))
            {
                SoundEffect(Geometry.Fx.Laser, pos);
            }

            // Side neighbours take power only if they are conduits; the forward side is served by
            // the beam.
            foreach (var step in UnitVector3Int.steps)
            {
                if (step != block.rotation.forward)
                {
                    _GiveElectricity(pos + step, step, true);
                }
            }

            // the beam in the forward direction
            var dir = (Vector3Int)block.rotation.forward;
            // dist is the distance from the conduit to the farthest bound along dir, using the
            // larger projection. Example: bounds x from 0 to 10 and a conduit at x 3 give 7 for +x
            // and 0 - (-3) = 3 for -x.
            int min_dot = Vector3IntEx.Dot(bounds_min, dir);
            int max_dot = Vector3IntEx.Dot(bounds_max, dir);
            min_dot = max_dot > min_dot ? max_dot : min_dot;
            int dist = min_dot - Vector3IntEx.Dot(pos, dir);       // ray-collision threshold
            Vector3 end;
            while (true)
            {
                pos += dir;
                if (Detect(pos))
                {
                    _GiveElectricity(pos, block.rotation.forward, false);
                    end = (Vector3)pos - 0.5f * (Vector3)dir;
                    break;
                }
                // With the postfix test and dist 7, cells x 4 through 12 are checked before the
                // beam gets an end 10000 units out. A hit powers that block from the beam
                // direction and ends the beam at the hit cell's near face, half a step back.
                if (dist-- < 0)
                {
                    end = (Vector3)pos + 10000.0f * (Vector3)dir;
                    break;
                }
            }
            // Each beam adds its start and end points and their index pair.
            int point_no = lines.Count;
            lines.Add(block.position);
            lines.Add(end);
            line_widths.Add(point_no);
            line_widths.Add(point_no + 1);
        }
        final.electricity_mesh = new Geometry.LineMesh(lines, line_widths);
    }

    /// <summary>
    /// Runs before every movement phase. For an input that will not fire on the next update
    /// (counter + step &lt;= 0), kind-9 products still on its cells are frozen in place. Example:
    /// counter -3 with step 1 gives -2, so they stay; counter 0 gives 1, so they are left free.
    /// </summary>
    void PrepareMoves()
    {
        // metal blocks still lying on an input that will not produce stay in place
        for (int i = 0; i < final.current_input_counters.Length; i++)
        {
            FixedGeometrySettings.Input inp = final.settings.inputs[i];
            if (final.current_input_counters[i] + inp.step <= 0)
            {
                foreach (var ip in inp.input_product)
                {
                    Block b1;
                    if (ip.kind == 9 &&
                        initial_blocks_by_pos.TryGetValue(ip.position, out b1))
                    {
                        var product_b1 = b1 as ProductBlock;
                        if (product_b1 != null && product_b1.kind == ip.kind)
                        {
                            ComputeGroup cg;
                            ComputeGroupByInitialPos(b1.position, out cg);
                            if (cg != null)
                            {
                                MoveGroupNow(cg, UnitVector3Int.zero);
                            }
                        }
                    }
                }
            }
        }
    }

    void ApplyPushers()
    {
        foreach (PusherExtensionBlock b in EnumInitialBlocks<PusherExtensionBlock>())
        {
            var pb = GetPusherBlock(b);
            ComputeGroup peg = GetPusherExtensionGroup(pb);  // extension block of this pusher
            if (peg == null)   // extension without a group
                continue;
            // True when the extension is currently extended.
            bool extension = b.position != pb.position;
            var extend = WantsToExtend(pb);
            ComputeGroup pusher_container;
            compute_groups_by_initial_pos.TryGetValue(pb.position, out pusher_container);
            bool effective;
            // No action when the extension is already where the pusher wants it, when pusher and
            // extension share one group, or when the pusher's group already has a movement that
            // tests true.
            if (extend == extension || peg == pusher_container || (pusher_container != null &&
                pusher_container.final_group.movement))
                effective = false;  // no pusher action, really
            else
            {
                // Extending drives the extension's group forward, retracting pulls it back.
                var move = extend ? pb.rotation.forward : pb.rotation.back;
                HashSet<ComputeGroup> push_groups;
                if (!PushAllowed(peg, move, out push_groups))
                    effective = false;
                else if (push_groups != null && pusher_container != null && push_groups.Contains(pusher_container))
                {
                    effective = false;
                }
                else
                {
                    DoPush(peg, move, push_groups);
                    if (pusher_container != null)
                        MoveGroupNow(pusher_container, UnitVector3Int.zero);
                    effective = true;
                }
            }
            if (effective)
            {
                SoundEffect(extend ? Geometry.Fx.Push : Geometry.Fx.Retract, pb.position);
            }
            else if (peg.initial_inertia != UnitVector3Int.zero)
            {
                // has been affected by inertia
                // do not play this sound if the pusher/extension contraption is the initiator of a movement
                // or the pusher is paired to another pusher extension
                if (pusher_container == null || pusher_container.initial_inertia == UnitVector3Int.zero)
                    SoundEffect(Geometry.Fx.PusherStop, pb.position);
            }
        }
    }

    void ApplyEviscerators()
    {
        // store in compute group structures that evisceration will occur at a particular point
        var destroyed = new HashSet<Block>();
        // block must be a grouped final copy. Groups rotating in this update are spared; with a
        // nonzero unless_moves, a block whose group moves that same way is spared too.
        void MarkDestroyed(Block block, UnitVector3Int? unless_moves)
        {
            Assert(block.group != null);
            if (!block.CanBeDestroyed || final.group_rotations.ContainsKey(block.group))
                return;
            if (unless_moves != null && unless_moves != UnitVector3Int.zero && block.group.movement == unless_moves.Value)
                return;
            destroyed.Add(block);
        }
        foreach (var e in EnumInitialBlocks<EvisceratorBlock>())
        {
            Vector3Int pos = e.position + e.rotation.forward;
            Block otherblock;

            ComputeGroup cg1;            // the group of the eviscerator itself
            ComputeGroupByInitialPos(e.position, out cg1);
            // The movement of the eviscerator's own group, zero when it has none or stays still.
            UnitVector3Int movement = cg1 != null ? cg1.final_group.movement : UnitVector3Int.zero;

            // a simple case: the destination is a block in the final structure
            if (final_block_and_wall_positions.TryGetValue(pos, out otherblock) && otherblock != null)
                MarkDestroyed(otherblock, movement);

            // an easy case too: this destination is already known compute group that will move some other way than the incoming block
            Block otherblock_initial;
            ComputeGroup cg;
            // A destroyable initial block in front whose group moves: its copy is found at its
            // initial cell plus that movement and is destroyed whatever the eviscerator does.
            if (initial_blocks_by_pos.TryGetValue(pos, out otherblock_initial) && otherblock_initial.CanBeDestroyed &&
                ComputeGroupByInitialPos(pos, out cg))
            {
                if (cg.final_group.movement != UnitVector3Int.zero)
                {
                    Block b2;
                    final_block_and_wall_positions.TryGetValue(pos + cg.final_group.movement, out b2);
                    MarkDestroyed(b2, null);
                }
            }

            // hard case: the cg to destroy has already moved or will move
            if (movement != UnitVector3Int.zero)
            {
                // after moving, will it still be in an abutting position?
                pos += movement;
                // Same two checks for the cell in front of the eviscerator after its own move.
                if (final_block_and_wall_positions.TryGetValue(pos, out otherblock) && otherblock != null)
                    MarkDestroyed(otherblock, null);

                if (initial_blocks_by_pos.TryGetValue(pos, out otherblock_initial) && otherblock_initial.CanBeDestroyed &&
                    ComputeGroupByInitialPos(pos, out cg) && cg.final_group.movement != UnitVector3Int.zero)
                {
                    Block b2;
                    final_block_and_wall_positions.TryGetValue(pos + cg.final_group.movement, out b2);
                    MarkDestroyed(b2, movement);
                }
            }
        }

        if (destroyed.Count == 0)
            return;

        // Destroyed copies leave final.blocks; the rest of the method splits the groups that lost
        // blocks.
        DropItems(final.blocks, destroyed);

        // reorganization due to destructions
        var changed_groups = new Dictionary<ComputeGroup, List<ComputeGroup>>();
        var buf1 = new Dictionary<Vector3Int, Block>();
        var buf2 = new Dictionary<Vector3Int, Block>();
        var frontier = new List<Block>();
        var pending = new Stack<Block>();
        // Each destroyed copy's initial cell is its final cell minus the movement, exact because
        // rotating groups are never marked.
        foreach (var block in destroyed)
        {
            var movement = block.group.movement;
            var initial_pos = block.position - movement;
            var cg = compute_groups_by_initial_pos[initial_pos];
            Assert(cg.final_group == block.group);

            if (!changed_groups.ContainsKey(cg))
            {
                // Copies are found at each initial cell plus movement, extensions in their own map
                // since they may share a cell with a pusher. Survivors go into frontier and into
                // buf1 or buf2 keyed by final cell; destroyed ones are reported with a sound.
                foreach (var row in cg.initial_blocks)
                {
                    Block frontier_block;
                    (row is PusherExtensionBlock ?
                        final_extension_blocks_positions :
                        final_block_and_wall_positions).TryGetValue(row.position + movement, out frontier_block);

                    Assert(frontier_block != null);                      // because it has moved
                    Assert(frontier_block.group == cg.final_group);      // still in its original group

                    if (!destroyed.Contains(frontier_block))
                    {
                        // that block will stay initially, so it belongs in the new cg
                        frontier.Add(frontier_block);
                        (frontier_block is PusherExtensionBlock ? buf2 : buf1).Add(frontier_block.position, frontier_block);
                    }
                    else
                    {
                        final.eviscerated_blocks.Add(frontier_block);
                        SoundEffect(Geometry.Fx.Eviscerate, frontier_block.position);
                    }
                }

                var new_group_list = new List<ComputeGroup>();

                // re-create a cg from a given block
                // 'block' has already been moved
                foreach (var b in frontier)
                {
                    // A frontier block still holding the old group starts a new piece; blocks
                    // already reassigned by an earlier flood are skipped. The stack flood moves
                    // each reached block into a Group with the same movement and removes it from
                    // its buffer, so every block is taken once.
                    if (b.group == cg.final_group)
                    {
                        var dic = b is PusherExtensionBlock ? buf2 : buf1;
                        bool ok1 = dic.Remove(b.position);
                        Assert(ok1);

                        pending.Push(b);
                        var group = new Group { movement = movement };
                        while (pending.Count > 0)
                        {
                            var b2 = pending.Pop();
                            Assert(b2.group == cg.final_group);
                            b2.group = group;
                            Vector3Int pos = b2.position;

                            foreach (var p in UnitVector3Int.steps)
                            {
                                Block b3;
                                // An extension neighbour joins only if its rotation.back equals
                                // the step; any other neighbour joins unless the current block is
                                // a pusher, the step is its forward, and an extension sits on the
                                // pusher's own cell.
                                if (buf2.TryGetValue(pos + p, out b3) && b3.rotation.back == p)  // extension attached?
                                    dic = buf2;
                                else if (buf1.TryGetValue(pos + p, out b3) &&
                                        (!(b2 is PusherBlock) || p != b2.rotation.forward || !buf2.ContainsKey(pos)))     // not the extension attached
                                    dic = buf1;
                                else
                                    continue;

                                ok1 = dic.Remove(b3.position);
                                Assert(ok1);

                                pending.Push(b3);
                            }
                        }

                        // Every group is frozen by now, so AddOrderedGroups needs only final_group
                        // from these pieces.
                        new_group_list.Add(new ComputeGroup { initial_blocks = null, final_group = group });
                    }
                }
                // Every survivor must have been reached from some frontier block.
                Assert(buf1.Count == 0);
                Assert(buf2.Count == 0);
                // A group with no survivor maps to an empty list and so drops out of
                // compute_groups.
                changed_groups.Add(cg, new_group_list);
                frontier.Clear();
            }
        }

        Assert(final.eviscerated_blocks.Count == destroyed.Count);
        // Pieces take their parent's slot, keeping the order of compute_groups.
        compute_groups = ListWithReplacement(compute_groups, changed_groups).ToList();
    }

    /// <summary>
    /// Changes the final copy of a product in front of each miller. Walls and ungrouped blocks map
    /// to null in the final map, so only grouped copies are found.
    /// </summary>
    void ApplyMillers()
    {
        foreach (var m in EnumInitialBlocks<MillerBlock>())
        {
            Vector3Int pos = m.position + m.rotation.forward;
            Block b;
            if (final_block_and_wall_positions.TryGetValue(pos, out b))
            {
                var product = b as ProductBlock;
                if (product != null)
                {
                    if (product.kind == 10 || product.kind == 0)
                    {
                        // Kind 10 becomes 11 and kind 0 becomes 7, and the rotation is rebuilt
                        // from the miller's back and down, so the result no longer depends on how
                        // the product arrived.
                        product.kind = product.kind == 10 ? (byte)11 : (byte)7;
                        product.rotation = new RotationInt(m.rotation.back, m.rotation.down);
                        final.eviscerated_blocks.Add(product);
                        SoundEffect(Geometry.Fx.Eviscerate, product.position);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Without loaded game prefabs any rotation is accepted; kinds past the end of the products
    /// table are judged by entry 12. The check itself belongs to the product prefab.
    /// </summary>
    bool RotationIsAcceptable(int output_kind, RotationInt actual_rotation, RotationInt target_rotation)
    {
        var game_prefabs = NanIndustryVR.SceneLoader.game_prefabs;
        if (game_prefabs == null)
            return true;
        if (output_kind >= game_prefabs.products.Length)
            output_kind = 12;
        return game_prefabs.products[output_kind].RotationIsAcceptable(actual_rotation, target_rotation);
    }

    void SendOutputs()
    {
        // The tag array starts shared with initial and is copied before the first write below.
        final.current_output_tags = initial.current_output_tags;
        var outputs = new Dictionary<Vector3Int, FixedGeometrySettings.Output>();
        // Maps each sample cell to its output; Dictionary.Add throws if two samples share a cell.
        foreach (var outp in final.settings.outputs)
            foreach (var o in outp.output_product)
                outputs.Add(o.position, outp);
        HashSet<ComputeGroup> removed = null;
        HashSet<ComputeGroup> outputed = null;
        foreach (var cg in compute_groups)
        {
            if (outputed != null && outputed.Contains(cg))
                continue;   // computegroup is part of one that has already been output
            HashSet<ComputeGroup> all_cgs = null;
            Stack<ComputeGroup> cgs_pending = null;
            FixedGeometrySettings.Output out_samples;
            // A group is a candidate only if its first block sits on an output cell.
            if (!outputs.TryGetValue(cg.initial_blocks[0].position, out out_samples))
                continue;
            bool error_found = false;
            // explore all groups in this structure, if every block is of the right type
            // (well, not kind but position....)
            var current = cg;
            // Every block of the group, and of each pusher or extension partner group reached,
            // must lie on output cells; a missing partner group is an error. Partners go into
            // outputed so the outer loop skips them.
            for (; !error_found;)
            {
                foreach (var b in current.initial_blocks)
                    if (!outputs.ContainsKey(b.position))
                        error_found = true;
                if (error_found)
                    break;
                foreach (var b in current.initial_blocks)
                {
                    ComputeGroup cg0;
                    PusherExtensionBlock pusher_ext;
                    if ((pusher_ext = b as PusherExtensionBlock) != null)
                    {
                        ComputeGroupByInitialPos(GetPusherBlock(pusher_ext).position, out cg0);
                    }
                    else if (b is PusherBlock pusher)
                    {
                        cg0 = GetPusherExtensionGroup(pusher);
                    }
                    else
                        continue;
                    if (cg0 == null)
                    {
                        error_found = true;
                        break;
                    }
                    if (all_cgs == null)
                    {
                        all_cgs = new HashSet<ComputeGroup> { cg };
                        cgs_pending = new Stack<ComputeGroup>();
                        if (outputed == null)
                            outputed = new HashSet<ComputeGroup>();
                    }
                    if (all_cgs.Add(cg0))
                        cgs_pending.Push(cg0);
                }
                // The walk ends once no partner is pending.
                if (cgs_pending == null || cgs_pending.Count == 0 || error_found)
                    break;
                current = cgs_pending.Pop();
                outputed.Add(current);
            }
            if (!error_found)
            {
                if (final.current_output_tags == initial.current_output_tags)
                {
                    // needed if this tags are changed... copy the arrays
                    final.current_output_tags = new int[initial.current_output_tags.Length];
                    for (int j = 0; j < initial.current_output_tags.Length; j++)
                        final.current_output_tags[j] = initial.current_output_tags[j];
                }
                int output_index = out_samples.output_index;
                int cur_len = final.current_output_tags.Length;
                // The array grows to fit output_index, new slots starting at 23.
                if (cur_len <= output_index)
                {
                    Array.Resize(ref final.current_output_tags, output_index + 1);
                    for (int j = cur_len; j <= output_index; j++)
                        final.current_output_tags[j] = 23;
                }
                // check whether each block is the right type and at right place
                if (out_samples.output_product.Any(output_block =>
                {
                    Block b;
                    if (initial_blocks_by_pos.TryGetValue(output_block.position, out b))
                    {
                        var product = b as ProductBlock;
                        ComputeGroup oth_cg;
                        if (product != null &&
                            product.kind == output_block.kind &&
                            RotationIsAcceptable(product.kind, product.rotation, output_block.rotation) &&
                            compute_groups_by_initial_pos.TryGetValue(output_block.position, out oth_cg))
                            return oth_cg != cg;
                    }
                    return true;    // the block is missing or wrong
                }))
                {
                    // On failure the tag becomes 24; the sound and is_invalid happen only when it
                    // was not 24 already. The group is frozen in place.
                    if (final.current_output_tags[output_index] != 24)
                    {
                        final.current_output_tags[output_index] = 24;
                        SoundEffect(Geometry.Fx.IncorrectOutput, cg);
                        final.is_invalid = true;
                    }
                    MoveGroupNow(cg, UnitVector3Int.zero);
                    continue; // can't validate the output!
                }
                // Success counts the tag down while it lies in 14..23: 23 becomes 22, 14 becomes
                // 13, and 13 or below stays.
                if (final.current_output_tags[output_index] > 13 &&
                    final.current_output_tags[output_index] <= 23)
                    final.current_output_tags[output_index] -= 1;
                // The accepted group leaves both initial indexes and, below, compute_groups, so
                // later phases never see it and it is not copied into final.
                foreach (var b in cg.initial_blocks)
                {
                    initial_blocks_by_pos.Remove(b.position);
                    compute_groups_by_initial_pos.Remove(b.position);
                }
                if (removed == null)
                    removed = new HashSet<ComputeGroup>();
                removed.Add(cg);
                SoundEffect(Geometry.Fx.Output, cg);
                continue;
            }
        }
        if (removed != null)
            DropItems(compute_groups, removed);
    }

    /// <summary>
    /// Returns x with the sign of sign, a zero sign counting as positive; both callers pass a
    /// non-negative square root.
    /// </summary>
    static double CopySign(double x, double sign)
    {
        return sign < 0.0 ? -x : x;
    }

    /// <summary>
    /// Example: 2.5 with dir +1 becomes 2.75 and rounds to 3; with dir -1 it becomes 2.25 and
    /// rounds to 2. Integers also shift a quarter and round back unchanged; other values round
    /// normally.
    /// </summary>
    static int RoundToIntInDirection(double x, int dir)
    {
        // rounding function: if x is a half-centered (like 2.5), take the one in
        // the direction of 'dir' (-1 or +1).
        // This rounding procedure ensures that ApplyRotators does not cycle
        if (Math.Round(x * 2) == x * 2)
        {
            x += dir * 0.25;
        }
        return (int)Math.Round(x);
    }

    /// <summary>
    /// Each rotator tries to turn the structure in front of it a quarter turn. Every block's target
    /// cell and the cells swept by every block corner are checked; any obstacle throws
    /// RotationBlocked and the rotator is skipped. On success the swept cells are locked, and the
    /// structure is frozen with the turn applied.
    /// </summary>
    void ApplyRotators()
    {
        var visited = new HashSet<Vector3Int>();
        var visited_colliders = new HashSet<Vector3Int>();
        var cg_with_extensions = new HashSet<ComputeGroup>();
        var tmp_stack = new Stack<ComputeGroup>();

        foreach (var rotator in EnumInitialBlocks<RotatorBlock>())
        {
            int old_rotation;
            // A rotator whose recorded state is 26 is given 27 and turns nothing now, so one that
            // turned in the previous result rests for this update.
            if (initial.rotations.TryGetValue(rotator.position, out old_rotation)
                && old_rotation == 26)
            {
                if (turning_rotators == null)
                    turning_rotators = new List<Tuple<RotatorBlock, int>>();
                turning_rotators.Add(Tuple.Create(rotator, 27));
                continue;
            }

            // The centre is the cell in front; its group must exist and still be free.
            var center = rotator.position + rotator.rotation.forward;
            ComputeGroup cg;
            if (!ComputeGroupByInitialPos(center, out cg) || cg.final_group_done)
                continue;

            ComputeGroup cg1;

            // A rotator inside the group it would turn is skipped; cg1 keeps the rotator's own
            // group, which the structure may not include.
            if (compute_groups_by_initial_pos.TryGetValue(rotator.position, out cg1) && cg1 == cg)
                continue;

            // r maps local offsets to world offsets around centre and invr maps back. Local y is
            // the axis (r.up), and the turn takes a local (x, y, z) to (z, y, -x).
            var r = rotator.rotation;       // rotates positions to final forms
            var invr = RotationInt.Inverse(r);       // rotates positions (minus center) to initial forms

            // rotator.rotation is the final one, but 'r' rotates the positions
            var rotation_axis = r.up;

            visited.Clear();
            visited_colliders.Clear();
            try
            {
                Func<Vector3Int, Vector3Int> rotated_position_from_initial_pos = (pos =>
                {
                    return r * pos + center;
                });
                Func<Vector3Int, Vector3Int> initial_pos_from_rotated_pos = (pos =>
                 {
                     return invr * (pos - center);
                 });

                // first, check if there are rotators that limit the rotations
                bool blocker(Vector3Int rotated_pos, out Block block, bool final_pos)
                {
                    // Takes a local cell. A cell locked by an earlier rotation aborts at once;
                    // walls, ungrouped blocks, groups moving along the axis, and with final_pos
                    // any final entry, are obstacles. Otherwise only an initial block outside the
                    // structure blocks.
                    var pos = rotated_position_from_initial_pos(rotated_pos);
                    if (rotation_axis_by_position != null &&
                        rotation_axis_by_position.ContainsKey(pos))
                    {
                        // other rotation in the way
                        throw new RotationBlocked();
                    }

                    initial_blocks_by_pos.TryGetValue(pos, out block);
                    Block final_block;
                    if (final_block_and_wall_positions.TryGetValue(pos, out final_block))
                    {
                        if (final_block == null)       // a wall or a fixed block
                            return true;
                        if (final_block.group == null) // a block without group
                            return true;
                        if (UnitVector3Int.Dot(final_block.group.movement, rotation_axis) != 0)
                            return true;         // block moving along the axis, consider it a wall
                        if (final_pos)
                            return true;         // collision in the final position
                    }
                    if (block == null)
                        return false;
                    ComputeGroup cg2;
                    compute_groups_by_initial_pos.TryGetValue(pos, out cg2);
                    return !cg_with_extensions.Contains(cg2);
                }

                // recursively find extension blocks, and compute groups of all these guys
                cg_with_extensions.Clear();
                // The structure is the centre group plus, transitively, the groups of pushers'
                // extensions and extensions' pushers, since a pusher pair turns as one. A null,
                // frozen, or rotator-owned group blocks the turn.
                tmp_stack.Clear();
                tmp_stack.Push(cg);
                while (tmp_stack.Count > 0)
                {
                    var cg2 = tmp_stack.Pop();
                    if (cg_with_extensions.Add(cg2))
                    {
                        // cg2 is new
                        if (cg2 == null || cg2.final_group_done || cg2 == cg1)
                            throw new RotationBlocked();
                        foreach (Block block in cg2.initial_blocks)
                        {
                            PusherBlock pusher;
                            if ((pusher = block as PusherBlock) != null)
                            {
                                var pe_cg = GetPusherExtensionGroup(pusher);
                                tmp_stack.Push(pe_cg);
                            }
                            PusherExtensionBlock pe;
                            if ((pe = block as PusherExtensionBlock) != null)
                            {
                                pusher = GetPusherBlock(pe);
                                ComputeGroup pcg;
                                compute_groups_by_initial_pos.TryGetValue(pusher.position, out pcg);
                                tmp_stack.Push(pcg);
                            }
                        }
                    }
                }
                // Inertia is cleared before the per-block checks, so it stays cleared even when a
                // later check throws.
                foreach (var cg2 in cg_with_extensions)
                    cg2.initial_inertia = UnitVector3Int.zero;

                // recursively compute the positions of blocks that should move all at once with cg's structure
                foreach (var cg2 in cg_with_extensions)
                    foreach (Block block in cg2.initial_blocks)
                    {
                        // Each block's turned cell must be clear, counting any final entry there.
                        Vector3Int rpos = initial_pos_from_rotated_pos(block.position);

                        Vector3Int opp = new Vector3Int(rpos.z, rpos.y, -rpos.x);
                        Block otherblock;
                        if (blocker(opp, out otherblock, true))
                        {
                            // the block being rotated will try to merge with an illegal direction center
                            throw new RotationBlocked();
                        }

                        // A block on exactly one local axis also needs the next cell toward the
                        // centre along that axis to be clear.
                        if ((rpos.x == 0) ^ (rpos.z == 0))
                        {
                            opp = rpos;
                            if (opp.x < 0)
                                opp.x += 1;
                            else if (opp.x > 0)
                                opp.x -= 1;
                            else if (opp.z < 0)
                                opp.z += 1;
                            else
                                opp.z -= 1;
                            if (blocker(opp, out otherblock, false))
                            {
                                // the block being rotated will try to pass under another block
                                throw new RotationBlocked();
                            }
                        }

                        // visited contains all nodes of the graph in the lower plane
                        visited.Add(rpos);
                        // visited gathers the lattice points rpos plus 0 or 1 in x and z; each
                        // stands for the cell corner at that point minus (0.5, 0.5), so every
                        // corner of every block's cell is swept below, shared corners once.
                        visited.Add(rpos + new Vector3Int(1, 0, 0));
                        visited.Add(rpos + new Vector3Int(0, 0, 1));
                        visited.Add(rpos + new Vector3Int(1, 0, 1));
                    }

                // visits the plane of collision boxes
                foreach (var b in visited)
                {
                    // The corner (endx, endz) is followed on its circle of squared radius end_sq,
                    // cell by cell, until it reaches (rsz, rsx), the start turned a quarter.
                    var pos2 = b.y;
                    double endx = b.x - 0.5, endz = b.z - 0.5;
                    double end_sq = endx * endx + endz * endz;
                    double rsz = endz, rsx = -endx;
                    // rsz and rsx are the first point to reach, we need to do a circle chunk from here

                    do
                    {
                        Assert(endx != 0.0 && endz != 0);
                        // dirx and dirz are the signs of the motion (z, -x); they pick the cell
                        // being entered when the point lies on a cell boundary.
                        int dirx = endz > 0 ? 1 : -1;
                        int dirz = endx < 0 ? 1 : -1;

                        // find the corner we need to handle...
                        int rox = RoundToIntInDirection(endx, dirx);
                        // Example: corner (1.5, 0.5), end_sq 2.5, target (0.5, -1.5). First pass:
                        // dirx 1, dirz -1, cell (2, 0); d = 2.5 - 6.25 < 0, so the z boundary is
                        // taken, giving (1.5, -0.5). Second pass: dirx -1, cell (1, -1); d = 2.25,
                        // both edges count, z boundary again, giving (0.5, -1.5), the target.
                        int roz = RoundToIntInDirection(endz, dirz);
                        var rpos = new Vector3Int(rox, pos2, roz);
                        Block otherblock;
                        // A corner at distance sqrt(0.5) touches the centre's cell; only the cell
                        // it enters is checked, a rotator aimed at this centre is tolerated there,
                        // and the trace stops.
                        if (end_sq == 0.5)
                        {
                            // we are on a corner, doesn't need any processing, but we have to check for blockers
                            // (a rotator turning this center is allowed there)
                            if (!blocker(rpos, out otherblock, false) ||
                                (otherblock is RotatorBlock && otherblock.position + otherblock.rotation.forward == center))
                                break;
                            // the rotation(s) pushed themselves against a wall
                            throw new RotationBlocked();
                        }

                        // visited_colliders checks each swept cell once and ends up holding every
                        // cell swept.
                        if (visited_colliders.Add(rpos) && blocker(rpos, out otherblock, false))
                        {
                            // the rotation(s) pushed themselves against a wall
                            throw new RotationBlocked();
                        }

                        // compute where we'll be next
                        double x2 = (double)roz + 0.5 * dirz, z2 = (double)rox + 0.5 * dirx;
                        // x2 is the next z boundary and z2 the next x boundary; d is z squared
                        // where the circle meets x = z2. If exactly one z edge of the current cell
                        // lies within that reach, the arc leaves through the x boundary, otherwise
                        // through the z boundary.
                        double d = end_sq - z2 * z2;

                        // if between two rows, choose which one to take
                        if ((roz - 0.5) * (roz - 0.5) <= d != (roz + 0.5) * (roz + 0.5) <= d)
                        {
                            endx = z2;
                            endz = CopySign(Math.Sqrt(d), x2);
                        }
                        else
                        {
                            endx = CopySign(Math.Sqrt(end_sq - x2 * x2), z2);
                            endz = x2;
                        }
                    } while (endx != rsz || endz != rsx);    // until the circle is closed
                }

                // the initial rotation is fine (would not throw an exception otherwise)

                if (rotation_axis_by_position == null)
                    rotation_axis_by_position = new Dictionary<Vector3Int, UnitVector3Int>();
                // Swept cells are locked in world coordinates with this axis, so later rotators
                // abort in blocker and CanMoveFrom refuses moves along the axis into them.
                foreach (var b in visited_colliders)
                {
                    // lock positions in place
                    rotation_axis_by_position.Add(rotated_position_from_initial_pos(b), rotation_axis);
                }

                // final rotation: a quarter turn around the rotation axis, in the frame of the rotator
                var operation_rotate = r * new RotationInt(UnitVector3Int.right, UnitVector3Int.back) * invr;
                // Applies the same (x, z) to (z, -x) map used by the checks, and turns orientation
                // by operation_rotate, the local quarter turn carried into world space.
                Action<Block> operation_fn = block =>
                {
                    var pos = initial_pos_from_rotated_pos(block.position);
                    // mirror/rotation
                    block.position = rotated_position_from_initial_pos(new Vector3Int(+pos.z, pos.y, -pos.x));
                    block.rotation = operation_rotate * block.rotation;
                };
                var rot_info = new Geometry.GroupRotationInfo
                {
                    center = center,
                    rotation = r,
                };
                foreach (var cg2 in cg_with_extensions)
                {
                    // Each structure group is frozen with zero movement through operation_fn and
                    // recorded in group_rotations, which ApplyEviscerators reads to spare it.
                    MoveGroupNow(cg2, UnitVector3Int.zero, operation_fn);
                    final.group_rotations.Add(cg2.final_group, rot_info);
                }

                SoundEffect(Geometry.Fx.Rotate, rotator.position);

                if (turning_rotators == null)
                    turning_rotators = new List<Tuple<RotatorBlock, int>>();
                turning_rotators.Add(Tuple.Create(rotator, 26));

            }
            catch (RotationBlocked)
            {
                // A blocked rotator leaves no locks and freezes nothing; only the inertia cleared
                // earlier stays changed.
                continue;
            }
        }
    }

    /// <summary>
    /// The final cell of an initial block: from final_movement for turned groups, else shifted by
    /// the group's movement; a block without a group stays where it was.
    /// </summary>
    Vector3Int FinalMovement(Block initial_block)
    {
        ComputeGroup cg;
        if (ComputeGroupByInitialPos(initial_block.position, out cg))
        {
            if (cg.final_movement != null)
                return cg.final_movement[initial_block.position];
            else
                return initial_block.position + cg.final_group.movement;
        }
        return initial_block.position;
    }

    /// <summary>
    /// States are keyed by the rotator's final cell, so a rotator carried by a moving group keeps
    /// its state.
    /// </summary>
    void AddFinalRotations()
    {
        if (turning_rotators != null)
        {
            foreach (Tuple<RotatorBlock, int> pair in turning_rotators)
            {
                var rb1 = pair.Item1;
                var kind = pair.Item2;
                final.rotations[FinalMovement(rb1)] = kind;
            }
        }
    }

    /// <summary>
    /// Plays at the average block position. Example: blocks at (0,0,0) and (2,0,0) give (1,0,0). An
    /// empty group stays silent.
    /// </summary>
    void SoundEffect(Geometry.Fx sound_name, ComputeGroup cg)
    {
        var position = new Vector3Int();
        var length = cg.initial_blocks.Count;
        if (length == 0)
            return;
        foreach (var block in cg.initial_blocks)
            position += Vector3Int.FloorToInt(block.position);
        SoundEffect(sound_name, (Vector3)position / length);
    }

    void SoundEffect(Geometry.Fx sound_name, Vector3 position)
    {
        final.sound_effects.Add(new Geometry.SoundEffect
        {
            sound_name = sound_name,
            position = position,
        });
    }

    //----------------------------------------------------------------------

    // types used in UpdateGeometry

    internal class ComputeGroup
    {
        /// <summary>
        /// Initial blocks of one Group; it grows when welders merge and is null for absorbed groups
        /// and for pieces made by ApplyEviscerators.
        /// </summary>
        internal List<Block> initial_blocks = new List<Block>();
        /// <summary>
        /// Receives the copies; its movement is set once, by MoveGroupNow.
        /// </summary>
        internal Group final_group;
        /// <summary>
        /// The old Group's movement; conveyors and rotators clear it and welders combine it.
        /// </summary>
        internal UnitVector3Int initial_inertia;
        /// <summary>
        /// Set by MoveGroupNow; PushAllowed, conveyors and rotators skip groups where it is true.
        /// </summary>
        internal bool final_group_done;
        internal Dictionary<Vector3Int, Vector3Int> final_movement;     //shape: Geometry.Block.position pos -> Geometry.Block.position pos
    }

    /// <summary>
    /// Thrown only inside ApplyRotators' try block and caught per rotator to abandon that turn.
    /// </summary>
    class RotationBlocked : Exception
    {
    }


    // -------------------------------------------------------------------
    // conveyors
    class ConveyorSummary
    {
        /// <summary>
        /// Vector sum of the directions of conveyors that can move the group.
        /// </summary>
        internal Vector3Int push;
        /// <summary>
        /// Low byte: directions tested; next byte: directions found blocked.
        /// </summary>
        internal int computed_mask;
        /// <summary>
        /// Cached push sets, indexed by direction byte.
        /// </summary>
        internal HashSet<ComputeGroup>[] pushes = new HashSet<ComputeGroup>[8];
    }

    /// <summary>
    /// Runs only construction and welding, so no group is frozen: grouped blocks are never copied
    /// into final.blocks, though input counters still advance and products may spawn.
    /// </summary>
    internal void UpdateWeldersOnly()
    {
        MakeComputeGroups();
        ApplyWelders();
    }

    /// <summary>
    /// The order matters: outputs leave before anything acts on them, power is known before pushers
    /// read it, welding merges groups before moves, pushers and rotators claim groups before
    /// conveyors and inertia, everything is frozen before eviscerators and millers read final
    /// positions, and ordered groups are taken last.
    /// </summary>
    internal void Update()
    {
        MakeComputeGroups();

        SendOutputs();   // push cg through the output
        PropagateElectricity();

        ApplyWelders();

        PrepareMoves();
        ApplyPushers();
        ApplyRotators();

        ApplyConveyors();
        ApplyInertia();
        AddImmobileGroups();

        // eviscerators and millers
        ApplyEviscerators();
        ApplyMillers();

        AddFinalRotations();
        AddOrderedGroups();
    }
}
