/*
 * Holds one simulation state: blocks, walls keyed by cell, groups in creation order, powered
 * cells, rotations, weld surfaces, effects and line meshes. ComputeNextStep hands a state to a
 * GeometryUpdater, runs Update and returns the updater's final state. UpdateInitialWeldMesh runs
 * only the welder pass and keeps just its weld mesh. LineMesh turns indexed line segments into
 * quads.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Geometry
{
    public List<Block> blocks = new List<Block>();
    /// <summary>
    /// AddWall uses Dictionary.Add, so a second wall at the same position throws ArgumentException.
    /// </summary>
    public Dictionary<Vector3Int, Wall> walls = new Dictionary<Vector3Int, Wall>();
    /// <summary>
    /// NewGroup appends here, so the list keeps the order in which groups were created.
    /// </summary>
    public List<Group> ordered_groups = new List<Group>();
    public HashSet<Vector3Int> electricity = new HashSet<Vector3Int>();
    /// <summary>
    /// These names follow the same order as the nine Fx members before _Count.
    /// </summary>
    public static readonly string[] FX_NAMES = new string[] {
        "Fx Weld", "Fx Laser", "Fx Push", "Fx Retract",
        "Fx Pusher Stop", "Fx Eviscerate", "Fx Incorrect Output", "Fx Output", "Fx Rotate",
    };

    public Dictionary<Vector3Int, int> rotations = new Dictionary<Vector3Int, int>();
    public Dictionary<Group, GroupRotationInfo> group_rotations = new Dictionary<Group, GroupRotationInfo>();

    public List<Surface3Int> welding_surfaces = new List<Surface3Int>();

    public List<Block> eviscerated_blocks = new List<Block>();

    public List<SoundEffect> sound_effects = new List<SoundEffect>();

    public LineMesh electricity_mesh;

    public LineMesh weld_mesh;

    /// <summary>
    /// Starts empty, so ValidCompleteSolution is false until tags are filled in, since the length
    /// check needs at least one entry.
    /// </summary>
    public int[] current_output_tags = System.Array.Empty<int>();
    public long[] current_input_counters;

    public FixedGeometrySettings settings = new FixedGeometrySettings();

    public bool is_invalid;

    public Group NewGroup()
    {
        var group = new Group();
        this.ordered_groups.Add(group);
        return group;
    }

    public void AddBlock(Block blk)
    {
        this.blocks.Add(blk);
    }

    public void AddWall(Wall wall)
    {
        this.walls.Add(wall.position, wall);
    }

    /// <summary>
    /// The updater's initial state must be set before Update runs.
    /// </summary>
    public static Geometry ComputeNextStep(Geometry initial)
    {
        GeometryUpdater updater = new GeometryUpdater();
        updater.initial = initial;
        updater.Update();
        return updater.final;
    }

    /// <summary>
    /// Everything the updater computes besides weld_mesh is dropped, and the rest of this state is
    /// left as it is.
    /// </summary>
    public void UpdateInitialWeldMesh()
    {
        GeometryUpdater updater = new GeometryUpdater();
        updater.initial = this;
        updater.UpdateWeldersOnly();
        this.weld_mesh = updater.final.weld_mesh;
    }

    public class GroupRotationInfo
    {
        public Vector3Int center;
        public RotationInt rotation;

        internal Matrix4x4 rendering_matrix;
    }

    public enum Fx
    {
        Weld,
        Laser,
        Push,
        Retract,
        PusherStop,
        Eviscerate,
        IncorrectOutput,
        Output,
        Rotate,
        /// <summary>
        /// Not an effect; its value, nine, is the number of effects.
        /// </summary>
        _Count,
    }

    public struct SoundEffect
    {
        public Vector3 position;
        public Fx sound_name;
    }

    public struct Surface3Int
    {
        public Vector3Int position;
        public UnitVector3Int direction;
    }

    public bool ValidCompleteSolution
    {
        get
        {
            // Needs exactly one tag more than there are outputs. With two outputs, three tags are
            // needed, and entries 1 and 2 must each be 13; entry 0 is not checked.
            if (this.current_output_tags.Length != 1 + this.settings.outputs.Length)
                return false;
            for (int i = 1; i < this.current_output_tags.Length; i++)
            {
                if (this.current_output_tags[i] != 13)
                    return false;
            }
            return true;
        }
    }

    public struct LineMesh
    {
        public List<Vector3> l_vertices;
        public List<Vector4> l_uvs;
        public List<int> l_triangles;

        /// <summary>
        /// Indices are read in pairs, one segment per pair. Each segment adds four vertices, two at
        /// each end. Their uv xyz is plus or minus the segment direction, and w is ±1 at the start
        /// and ±1.25 at the end. Two triangles (0,1,3) and (0,3,2) are added per segment, so two
        /// segments give 8 vertices and 12 triangle indices.
        /// </summary>
        public LineMesh(List<Vector3> vertices, List<int> indices)
        {
            // An empty vertex list leaves every list null, which NonEmpty reports as false.
            if (vertices.Count <= 0)
            {
                this.l_vertices = null;
                this.l_uvs = null;
                this.l_triangles = null;
                return;
            }

            this.l_vertices = new List<Vector3>();
            this.l_uvs = new List<Vector4>();
            this.l_triangles = new List<int>();
            for (int i = 0; i < indices.Count; i += 2)
            {
                Vector3 pos = vertices[indices[i + 0]];
                Vector3 b = vertices[indices[i + 1]];
                Vector3 dir = b - pos;
                int j = this.l_vertices.Count;

                this.l_vertices.Add(pos);    // 0
                this.l_uvs.Add(new Vector4(dir.x, dir.y, dir.z, 1.0f));
                this.l_vertices.Add(pos);    // 1
                this.l_uvs.Add(new Vector4(-dir.x, -dir.y, -dir.z, -1.0f));
                this.l_vertices.Add(b);      // 2
                this.l_uvs.Add(new Vector4(dir.x, dir.y, dir.z, -1.25f));
                this.l_vertices.Add(b);      // 3
                this.l_uvs.Add(new Vector4(-dir.x, -dir.y, -dir.z, 1.25f));
                this.l_triangles.Add(j + 0);
                this.l_triangles.Add(j + 1);
                this.l_triangles.Add(j + 3);
                this.l_triangles.Add(j + 0);
                this.l_triangles.Add(j + 3);
                this.l_triangles.Add(j + 2);
            }
        }

        public bool NonEmpty => this.l_vertices != null;
    }
}
