/*
 * Shows one level of the game in Unity and keeps it in sync with the static Model being played or
 * edited. ReloadWorld creates a fresh World that builds the initial Geometry on a background
 * thread. When the Geometry is ready, the new World destroys the chain of Worlds it replaced and
 * creates its wall meshes, block collections and input/output markers. It then hooks
 * DrawMeshInstanced into every camera's pre-cull, which draws all blocks as GPU instances through
 * the nested Coll class. Later Geometry steps come in through UpdateBlocks and SetShiftTime, while
 * sounds, particles, autosave and undo-driven reloads share the static model and undo state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Geom = Geometry;
using BaroqueUI;


namespace NanIndustryVR
{
    public class World : MonoBehaviour
    {
        /// <summary>
        /// Render layer passed to every Graphics.DrawMeshInstanced call made by Coll._Flush.
        /// </summary>
        public const int LAYER_LEVEL_DISPLAY = 10;

        /// <summary>
        /// The Model being played or edited; SaveModelChanges checks its modified flag and
        /// ApplyForwardStep applies undo steps to it.
        /// </summary>
        public static Model model;

        public static Model model_base;
        /// <summary>
        /// Compares model_base with model, so it is also true when both are null.
        /// </summary>
        public static bool IsInLevelEditor { get { return model_base == model; } }

        /// <summary>
        /// Its background field picks the scene loaded by StartLoadingBackgroundScene.
        /// </summary>
        public static Level.LevelFile level_file;

        public static Level.SolutionFile solution_file;

        /// <summary>
        /// ApplyForwardStep clears its redos and pushes the reverse of each applied step onto its
        /// undos.
        /// </summary>
        public static UndoRedo undo_redo;

        public static UndoRedo level_editor_undo_redo;

        /// <summary>
        /// PrepareClear gives each filter a fresh empty Mesh and hides it; CopyLineMesh refills and
        /// shows it only when the Geometry line mesh has content.
        /// </summary>
        public MeshFilter weldMeshFilter;
        public MeshFilter electricityMeshFilter;

        /// <summary>
        /// Used both for welding surfaces in UpdateBlocks and for the burst in ManualPickEffect.
        /// </summary>
        public ParticleSystem weldingParticleSystem;

        /// <summary>
        /// Templates cloned lazily, one per Coll and index: the fixed one for blocks whose group
        /// has zero movement, the moving one otherwise.
        /// </summary>
        public ParticleSystem fixedEviscerationParticleSystem;
        public ParticleSystem movingEviscerationParticleSystem;


        /// <summary>
        /// Set by StartPlaying; it switches the input/output draw calls and enables controller
        /// group highlighting in DrawMeshInstanced.
        /// </summary>
        internal bool is_playing;

        /* current level editing selection */
        internal HashSet<Vector3Int> selection;
        /// <summary>
        /// DrawMeshInstanced consumes this and sets it back to null, so it must be set again before
        /// each draw for the selection to keep showing.
        /// </summary>
        internal Material selection_mat;
        /// <summary>
        /// Material the selection was drawn with in the latest DrawMeshInstanced call, or null when
        /// no selection was drawn.
        /// </summary>
        internal Material selection_currently_displayed_mat;

        /* child components */
        Coll[] cells;        // also containing input/output but no frames
        /// <summary>
        /// The non-null entries of cells; UpdateBlocks resets them and AddDisplayProductGroups
        /// searches them for the nearest group.
        /// </summary>
        List<Coll> block_cells;
        /// <summary>
        /// Order matters: block_cells, then input/output Colls, then the two selection frames last,
        /// where GetSelectionExtCell and GetSelectionCell expect them.
        /// </summary>
        List<Coll> all_cells; // including input/output and selection frames

        /// <summary>
        /// Meshes and GameObjects owned by this World, destroyed in OnDisable; the cached wall
        /// meshes themselves are not listed here.
        /// </summary>
        List<UnityEngine.Object> objects_to_destroy;
        /// <summary>
        /// Taken from the latest Geometry; AddBlockToCell checks it for each grouped block, and
        /// SetShiftTime rewrites each rendering_matrix.
        /// </summary>
        Dictionary<Group, Geom.GroupRotationInfo> current_group_rotations;
        /// <summary>
        /// Scanned to collect all blocks of one group when building the highlight lists.
        /// </summary>
        List<Block> displaying_blocks;

        /// <summary>
        /// Index of the controller whose highlight list is reused on the next draw; -1 after
        /// ClearCacheSelExt, so both controllers search on the next draw.
        /// </summary>
        int cache_controller_num;
        List<Block> cache_controller_highlight;

        /// <summary>
        /// Previous World to destroy once this one's Geometry is ready; each World links to its own
        /// predecessor, forming a chain.
        /// </summary>
        World old_world;
        /// <summary>
        /// Background computation of the initial Geometry; FinishedLoading and StartPlaying poll
        /// it.
        /// </summary>
        BkgndThread.Compute<Geom> compute_geom;

        /// <summary>
        /// Group to block list lookup; cleared by ClearCacheSelExt on every UpdateBlocks, because
        /// the block lists change with the Geometry.
        /// </summary>
        Dictionary<Group, List<Block>> cache_group_to_blocks =
            new Dictionary<Group, List<Block>>();

        /// <summary>
        /// Static, so it survives World reloads: the position and clamped kind of each wall last
        /// meshed, compared by SetWalls to reuse most_recent_wall_meshes.
        /// </summary>
        static List<Tuple<Vector3Int, byte>> most_recent_walls =
            new List<Tuple<Vector3Int, byte>>();
        static Mesh[] most_recent_wall_meshes;

        Coll GetSelectionExtCell()
        {
            // Second to last entry of all_cells, the pusher-extension selection frame added by
            // SetInputOutputBlocks.
            return all_cells[all_cells.Count - 2];
        }
        Coll GetSelectionCell()
        {
            // Last entry of all_cells, the main selection frame added by SetInputOutputBlocks.
            return all_cells[all_cells.Count - 1];
        }

        Model MakeInitialModel()
        {
            // When a base model exists, the displayed model is its union with model, with the
            // third argument true only outside the level editor.
            if (model_base != null)
                return Model.MakeUnion(model_base, model, !IsInLevelEditor);
            else
                return model;
        }

        public void ReloadPreviewWorld()
        {
            // Builds the Geometry synchronously on the calling thread, unlike EnableWorld, and
            // does not set compute_geom.
            PrepareGeometry(MakeInitialModel().BuildInitialGeometry());
            Camera.onPreCull += DrawMeshInstanced;
        }

        void EnableWorld(World old_world)
        {
            this.old_world = old_world;

            Model m1 = MakeInitialModel();
            // BuildInitialGeometry runs on a background thread; SetupWhenReady picks up the
            // result.
            compute_geom = new BkgndThread.Compute<Geometry>(m1.BuildInitialGeometry);
            StartCoroutine(SetupWhenReady(compute_geom));
        }

        IEnumerator SetupWhenReady(BkgndThread.Compute<Geometry> compute_geom)
        {
            Geometry geom1;
            // Polls once per frame until the background Geometry is available.
            while (!compute_geom.TryGetAnswer(out geom1))
                yield return null;

            // A newer World has replaced this one in SceneLoader.world; that World has this one in
            // its old_world chain and will destroy it, so this one stops here.
            if (SceneLoader.world != this)
                yield break;

            while (old_world != null)
            {
                // Follows the link before destroying, so every older World in the chain is
                // reached, not only the direct predecessor.
                var g = old_world.gameObject;
                old_world = old_world.old_world;
                Destroy(g);
            }

            /* a complete Geometry is available now.  We can create the meshes in the Unity world,
             and destroy the old world's components */

            PrepareGeometry(geom1);

            /* note that DrawMeshInstanced() is once-per-frame, even though we have one World object
             per playing level */
            Camera.onPreCull += DrawMeshInstanced;

            /* globally flat ambient light when in level editor */
            if (IsInLevelEditor)
            {
                RenderSettings.ambientLight = new Color(0.8f, 0.8f, 0.8f);      // almost as strong as directional light
                RenderSettings.ambientMode = AmbientMode.Flat;
            }
            else
            {
                // Outside the editor, ambient light comes from the skybox again, undoing the flat
                // setting a previous editor World may have left.
                RenderSettings.ambientMode = AmbientMode.Skybox;
            }
        }

        void OnDisable()
        {
            // Undoes the subscriptions made in SetupWhenReady or ReloadPreviewWorld; this runs
            // when a newer World destroys this one.
            Camera.onPreCull -= DrawMeshInstanced;
            UninstallCommandBuffer();

            if (objects_to_destroy != null)
            {
                foreach (var o in objects_to_destroy)
                    Destroy(o);
                // Set to null so a second OnDisable does not destroy the same objects again.
                objects_to_destroy = null;
            }
        }

        void Start()
        {
            // Each World runs its own save loop, but the deadline is static, so replacing the
            // World keeps the same 30 s rhythm.
            StartCoroutine(AutoSave());
        }

        void PrepareClear()
        {
            // Objects created from here on are collected for OnDisable; SetWalls adds its
            // GameObjects to this list, so it must exist first.
            objects_to_destroy = new List<UnityEngine.Object>();
            /* clear the weld mesh and electricity mesh */
            void _AddMesh(MeshFilter mesh_filter, Material mat)
            {
                // Starts hidden with an empty mesh; CopyLineMesh reuses this same Mesh object
                // later.
                var mesh = new Mesh();
                mesh_filter.sharedMesh = mesh;
                objects_to_destroy.Add(mesh);
                mesh_filter.gameObject.SetActive(false);
                mesh_filter.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
            _AddMesh(weldMeshFilter, SceneLoader.game_prefabs.QWelderMaterial);
            _AddMesh(electricityMeshFilter, SceneLoader.game_prefabs.QLaserMaterial);

            /* prepare the objects to display */
            cells = new Coll[128];
            GamePrefabs g = SceneLoader.game_prefabs;
            // Block prefabs fill slots from 0 upward and products fill from 127 downward, so
            // blockPrefabs.Length + products.Length must not exceed 128, or products overwrite
            // blocks.
            for (int i = 0; i < g.blockPrefabs.Length; i++)
            {
                Transform prefab = g.blockPrefabs[i];
                cells[i] = new Coll(prefab, transform);
            }
            for (int i = 0; i < g.products.Length; i++)
            {
                Transform prefab = g.products[i].prefab;
                // Product 0 goes to slot 127, product 2 to slot 125.
                cells[127 - i] = new Coll(prefab, transform);
            }
            block_cells = cells.Where(cell => cell != null).ToList();
        }

        void PrepareGeometry(Geometry geom1)
        {
            // PrepareClear must come first: it creates objects_to_destroy for SetWalls and
            // block_cells for SetInputOutputBlocks and UpdateBlocks.
            PrepareClear();
            SetWalls(geom1.walls);
            SetInputOutputBlocks(geom1.settings);
            UpdateBlocks(geom1, show_effects: false);
        }

        public bool FinishedLoading
        {
            get
            {
                Geometry unused;
                // Also needs block_cells, which PrepareClear sets only after SetupWhenReady has
                // received the Geometry.
                return compute_geom.TryGetAnswer(out unused) && block_cells != null;
            }
        }

        public Geometry StartPlaying()
        {
            Geometry geom;
            // Throws while the background computation is still running; check FinishedLoading
            // first.
            if (!compute_geom.TryGetAnswer(out geom))
                throw new Exception("world not ready yet");
            is_playing = true;
            // Rebuilds the input/output Colls now that is_playing is true, so they switch to the
            // play input/output draw calls.
            SetInputOutputBlocks(geom.settings);
            return geom;
        }
        
        /// <summary>
        /// Builds one Mesh per wall kind from the exposed unit faces of the wall cubes, merged into
        /// rectangles. For each of the six face normals, exposed faces are joined into strips along
        /// ortho2, and strips are then stacked along delta3 when their ends line up. Walls of a
        /// kind at or above num_kinds count as kind 0, and kinds with no walls leave a null entry.
        /// </summary>
        public static Mesh[] ComputeWallMeshes(Dictionary<Vector3Int, Wall> walls, int num_kinds,
            bool markNoLongerReadable = true)
        {
            Vector3 offset;
            Vector3 normal;
            Vector3 ortho2;
            Vector3 ortho3;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            Dictionary<Vector3Int, int> map_vertices = new Dictionary<Vector3Int, int>();

            int GetKind(Wall wall)
            {
                // Out-of-range kinds are drawn as kind 0; SetWalls clamps kinds the same way.
                return wall.kind >= num_kinds ? 0 : wall.kind;
            }

            /* add a vertex, while avoiding duplicates */
            int _AddVertex(Vector3Int fn)
            {
                // Vertices are keyed by integer corner index, so quads that share a corner within
                // one normal direction share one vertex.
                int found;
                if (map_vertices.TryGetValue(fn, out found))
                    return found;
                int newid = vertices.Count;
                vertices.Add(fn + offset);
                normals.Add(normal);
                // UVs are the corner's coordinates along the two face axes, so the texture tiles
                // once per wall unit.
                uvs.Add(new Vector2(-Vector3.Dot(ortho2, fn), Vector3.Dot(ortho3, fn)));
                map_vertices[fn] = newid;
                return newid;
            }

            /* a little structure to store the edges that grows in the choosen direction */
            Dictionary<Vector3Int, Tuple<Vector3Int, int>> edges =
                new Dictionary<Vector3Int, Tuple<Vector3Int, int>>();

            /* initialize the walls per kind */
            var per_kind = new List<Vector3Int>[num_kinds];
            // Sorts every wall position into the list of its clamped kind.
            for (int i = 0; i < per_kind.Length; i++)
                per_kind[i] = new List<Vector3Int>();
            foreach (Wall wall in walls.Values)
                per_kind[GetKind(wall)].Add(wall.position);

            var result = new Mesh[num_kinds];

            for (int kind = 0; kind < num_kinds; kind++)
            {
                var wall_positions = per_kind[kind];
                // A kind with no walls keeps a null mesh; SetWalls skips null meshes.
                if (wall_positions.Count == 0)
                    continue;

                /* go over the 6 possible orientations of normal and in-plane displacements.
                 "up" is "normal x right", and "delta3" goes into the viewing angle */
                foreach (UnitVector3Int dir1 in UnitVector3Int.steps)
                {
                    // Picks an in-plane axis perpendicular to the normal: right, unless the normal
                    // lies along x, then forward. The cross product gives the third axis.
                    UnitVector3Int dir2 = UnitVector3Int.Dot(dir1, UnitVector3Int.right) == 0 ?
                        UnitVector3Int.right : UnitVector3Int.forward;
                    UnitVector3Int dir3 = UnitVector3Int.Cross(dir1, dir2);

                    Vector3Int step_normal = (Vector3Int)dir1;
                    Vector3Int step_ortho2 = (Vector3Int)dir2;
                    Vector3Int delta3 = (Vector3Int)dir3;

                    normal = step_normal;
                    ortho2 = step_ortho2;
                    ortho3 = delta3;
                    // Corner index 0 maps to the face corner at +0.5 normal, -0.5 ortho2, -0.5
                    // ortho3 from a wall cube centred on its integer position.
                    offset = normal - ortho2 - ortho3;
                    offset *= 0.5f;

                    /* sort wall_positions */
                    wall_positions.Sort((Vector3Int p1, Vector3Int p2) =>
                    {
                        // Orders walls by their coordinate along delta3, so each row is handled
                        // after the row below it. Row merging needs this, because the edge to
                        // extend must already be recorded. Order within a row does not matter.
                        int c1 = Vector3IntEx.Dot(p1, delta3);
                        int c2 = Vector3IntEx.Dot(p2, delta3);
                        return c1 < c2 ? -1 : (c1 == c2 ? 0 : 1);
                    });

                    /* iterate over appropriately-strided 'wall_positions', looking if the
                     last edge can be enlarged by one unit */
                    foreach (var wp in wall_positions)
                    {
                        // A wall of any kind on the normal side hides this face.
                        if (walls.ContainsKey(wp + step_normal))
                            continue;   // maybe another kind of wall
                        Wall neighbor;
                        // If the wall just before this one along ortho2 has the same kind and an
                        // exposed face, this wall is inside that wall's strip and does not start
                        // one.
                        if (walls.TryGetValue(wp - step_ortho2, out neighbor)
                                && GetKind(neighbor) == kind
                                && !walls.ContainsKey(wp - step_ortho2 + step_normal))
                            continue;    // maybe the earlier wall can be extended

                        Vector3Int end;
                        // Walks along ortho2 while walls keep the same kind and stay exposed; end
                        // stops at the first position past the strip.
                        for (end = wp + step_ortho2; walls.TryGetValue(end, out neighbor)
                                                && GetKind(neighbor) == kind
                                                && !walls.ContainsKey(end + step_normal); end += step_ortho2)
                            ;        // iterate

                        // add an edge 
                        int len = 1;
                        Tuple<Vector3Int, int> last_edge;
                        // A strip in the previous row with the same start and end is merged. For
                        // example, stacked exposed walls p and p+delta3 first record key p+delta3
                        // with length 1. The second wall then replaces that with key p+2*delta3
                        // and length 2.
                        if (edges.TryGetValue(wp, out last_edge) && last_edge.Item1 == end)
                        {
                            edges.Remove(wp);
                            len += last_edge.Item2;
                        }
                        // Keyed by the start corner of the next row, where a matching strip would
                        // start.
                        edges.Add(wp + delta3, Tuple.Create(end + delta3, len));
                    }

                    /* produce the quadrilateral triangles */
                    foreach (var kv in edges)
                    {
                        var p1 = kv.Key;
                        var p2 = kv.Value.Item1;
                        // lapse reaches back over all stacked rows. A lone wall at 0 gives the
                        // quad corners 0, ortho2, ortho2+delta3, delta3 before offset is added.
                        var lapse = delta3 * kv.Value.Item2;
                        triangles.Add(_AddVertex(p1 - lapse));
                        triangles.Add(_AddVertex(p2 - lapse));
                        triangles.Add(_AddVertex(p2));
                        triangles.Add(_AddVertex(p1));
                    }
                    edges.Clear();
                    // Cleared per direction because a corner shared by two directions needs a
                    // different normal.
                    map_vertices.Clear();
                }

                /* make the Mesh */
                var mesh = new Mesh();
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                // Four indices per face using Quads topology; one submesh per mesh.
                mesh.SetIndices(triangles.ToArray(), MeshTopology.Quads, 0, calculateBounds: true);
                // When markNoLongerReadable is true, Unity frees the CPU copy after upload.
                mesh.UploadMeshData(markNoLongerReadable);
                result[kind] = mesh;

                // Reset so the next kind's mesh contains only its own faces.
                vertices.Clear();
                normals.Clear();
                uvs.Clear();
                triangles.Clear();
            }

            return result;
        }


        /// <summary>
        /// Reuses the static wall meshes when the walls match the last ones meshed, and rebuilds
        /// them otherwise. It then wraps each non-null mesh in a child GameObject drawn with the
        /// back-face material plus the kind's material.
        /// </summary>
        void SetWalls(Dictionary<Vector3Int, Wall> walls)
        {
            GamePrefabs g = SceneLoader.game_prefabs;
            int num_kinds = g.wallMaterials.Length;

            byte GetKind(Wall wall)
            {
                return wall.kind >= num_kinds ? (byte)0 : wall.kind;
            }

            /* check if the walls are the same as the ones from a previously-constructed world */
            if (most_recent_walls.Count != walls.Count)
                most_recent_walls.Clear();
            // Counts are equal here and positions are unique keys, so finding every cached
            // position with the same clamped kind proves the two wall sets are identical.
            if (most_recent_walls.Count > 0)
            {
                foreach (var kv in most_recent_walls)
                {
                    Wall wall;
                    if (!walls.TryGetValue(kv.Item1, out wall) || GetKind(wall) != kv.Item2)
                    {
                        most_recent_walls.Clear();
                        break;
                    }
                }
            }

            /* if not, update the cached result */
            if (most_recent_walls.Count == 0)
            {
                if (most_recent_wall_meshes != null)
                {
                    // Old cached meshes are destroyed here rather than in OnDisable, because later
                    // Worlds may keep reusing them.
                    foreach (var mesh1 in most_recent_wall_meshes)
                    {
                        if (mesh1 != null)
                            Destroy(mesh1);
                    }
                }
                most_recent_wall_meshes = ComputeWallMeshes(walls, num_kinds);

                foreach (var kv in walls)
                    most_recent_walls.Add(Tuple.Create(kv.Key, GetKind(kv.Value)));
            }

            var meshes = most_recent_wall_meshes;

            for (int kind = 0; kind < meshes.Length; kind++)
            {
                var mesh1 = meshes[kind];
                if (mesh1 == null)
                    continue;

                /* convert into a GameObject */
                var ob = new GameObject("walls" + kind);
                // Only the GameObject is owned by this World; the mesh stays in the static cache.
                objects_to_destroy.Add(ob);
                var mf = ob.AddComponent<MeshFilter>();
                mf.sharedMesh = mesh1;
                var mr = ob.AddComponent<MeshRenderer>();
                // The mesh has one submesh, so Unity draws it once with each of the two materials.
                mr.sharedMaterials = new Material[2]
                {
                    g.blackBackFaceMaterial,
                    g.wallMaterials[kind]
                };
                ob.transform.SetParent(transform);
                ob.transform.localPosition = Vector3.zero;
                ob.transform.localRotation = Quaternion.identity;
                ob.transform.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// Rebuilds all_cells as block_cells plus lazily created input/output Colls plus the two
        /// selection frames. Each product kind has two slots at kind*2+index, index 0 for inputs
        /// and 1 for outputs, created on its first block.
        /// </summary>
        void SetInputOutputBlocks(FixedGeometrySettings settings)
        {
            GamePrefabs prefabs = SceneLoader.game_prefabs;
            Coll[] cells_input_output = new Coll[2 * prefabs.products.Length];

            Coll _InitializeCell(int kind, int index)
            {
                var prefab1 = prefabs.products[kind].prefab;
                // While playing, inputs and outputs get their own draw call sets; otherwise both
                // use the transparent ones.
                Coll.DrawCall[][] input_output_drawcalls = is_playing ?
                    (index == 0 ? prefabs.transp_play_input_drawcalls :
                     prefabs.transp_play_output_drawcalls) : prefabs.transparent_drawcalls;

                var coll = new Coll(prefab1, transform, input_output_drawcalls[kind]);
                cells_input_output[kind * 2 + index] = coll;
                all_cells.Add(coll);
                return coll;
            }

            void _SetBlocks(ProductBlock[] blocks, int index)
            {
                foreach (var block in blocks)
                {
                    // Product kinds beyond the known products are drawn as kind 12.
                    int kind = block.kind < prefabs.products.Length ?
                        block.kind : 12;
                    Coll coll = cells_input_output[kind * 2 + index];
                    if (coll == null)
                        coll = _InitializeCell(kind, index);
                    coll.Add(block.position, block.rotation, UnitVector3Int.zero, group: null);
                }
            }

            // Starts over from block_cells, so calling this again (as StartPlaying does) drops the
            // previous input/output and frame Colls.
            all_cells = new List<Coll>(block_cells);

            /* only for the visualization */
            foreach (FixedGeometrySettings.Input input in settings.inputs)
                _SetBlocks(input.input_product, 0);
            foreach (FixedGeometrySettings.Output output in settings.outputs)
                _SetBlocks(output.output_product, 1);

            /* also some frames for level editing (after all the other objects!) */
            var _draw_calls = new[] { new Coll.DrawCall() {
                        // Both frames share this one-element array, so ChangeMaterial on either
                        // frame changes the material of both; its material is null until
                        // ChangeMaterial sets it.
                        cast_shadows = ShadowCastingMode.Off, receive_shadows = false } };
            all_cells.Add(new Coll(prefabs.frameSelectionExtPrefab, transform, _draw_calls));
            all_cells.Add(new Coll(prefabs.frameSelectionPrefab, transform, _draw_calls));
        }

        void AddBlockToCell(Block block, Coll cell)
        {
            // Blocks without a group get zero movement and no highlight group.
            var movement = UnitVector3Int.zero;
            if (block.group != null)
            {
                movement = block.group.movement;
                Geom.GroupRotationInfo rot_info;
                // A group that is rotating this step gets a rotation entry instead of a
                // translation; SetShiftTime supplies its matrix.
                if (current_group_rotations.TryGetValue(block.group, out rot_info))
                {
                    cell.AddRotInfo(block.position, block.rotation, rot_info, group: block.group);
                    return;
                }
            }
            cell.Add(block.position, block.rotation, movement, block.group);
        }

        void ClearCacheSelExt()
        {
            cache_group_to_blocks.Clear();
            // -1 matches no controller index, so AddDisplayProductGroups searches for every
            // controller on its next call.
            cache_controller_num = -1;
            cache_controller_highlight = null;
        }

        /// <summary>
        /// Refills the block Colls from a Geometry step, remapping some tags to other cells
        /// depending on electricity, rotator state or output tags. It then refreshes the weld and
        /// electricity meshes, and when show_effects is set it emits welding and evisceration
        /// particles. Every resulting tag must have a non-null Coll in cells.
        /// </summary>
        public void UpdateBlocks(Geometry geom1, bool show_effects)
        {
            foreach (Coll cell in block_cells)
                cell.Reset();
            // Shift time 0 draws moving blocks at their stored positions until SetShiftTime is
            // called.
            Coll.SetShiftTime(0);

            current_group_rotations = geom1.group_rotations;
            displaying_blocks = geom1.blocks;

            ClearCacheSelExt();

            foreach (Block block in geom1.blocks)
            {
                int tag = block.Tag;

                switch (tag)
                {
                    // Tag 3 switches to cell 11 when no electricity reaches its old position; tag
                    // 4 switches to cell 12 when electricity does.
                    case 3:
                        if (!geom1.electricity.Contains(block.GetOldPosition()))
                            tag = 11;
                        break;
                    case 4:
                        if (geom1.electricity.Contains(block.GetOldPosition()))
                            tag = 12;
                        break;

                    case 25:      // rotators
                        int rotator_tag;
                        // Rotators whose position has no entry in geom1.rotations keep tag 25.
                        if (geom1.rotations.TryGetValue(block.position, out rotator_tag))
                            tag = rotator_tag;
                        break;

                    case 23:    // output number blocks
                        int oindex = ((OutputNumberBlock)block).output_index;
                        // Output indices beyond current_output_tags keep tag 23.
                        if (oindex < geom1.current_output_tags.Length)
                            tag = geom1.current_output_tags[oindex];
                        break;
                }
                AddBlockToCell(block, cells[tag]);
            }

            /* extra meshes */
            CopyLineMesh(geom1.electricity_mesh, electricityMeshFilter);
            CopyLineMesh(geom1.weld_mesh, weldMeshFilter);

            if (show_effects)
            {
                foreach (var surf in geom1.welding_surfaces)
                {
                    var normal = (Vector3)(Vector3Int)surf.direction;
                    // Particles start at the centre of the welded face, half a unit from the block
                    // along its direction, with the emitter shape turned to face that way.
                    var position = surf.position + 0.5f * normal;
                    var emit = new ParticleSystem.EmitParams()
                    {
                        position = position,
                        applyShapeToPosition = true
                    };
                    var shape = weldingParticleSystem.shape;
                    shape.rotation = Quaternion.LookRotation(normal).eulerAngles;
                    weldingParticleSystem.Emit(emit, 60);
                }
            }

            if (show_effects && geom1.eviscerated_blocks.Count > 0)
            {
                /* reduced number of particles if there are more than 30 */
                int num = 3000 / geom1.eviscerated_blocks.Count + 1;
                if (num > 90)
                    num = 90;

                foreach (var block in geom1.eviscerated_blocks)
                {
                    Vector3 local_position = block.GetOldPosition();
                    // Reads block.group without a null check, so every eviscerated block must
                    // belong to a group.
                    var movement = block.group.movement;
                    var coll = cells[block.Tag];
                    int index = movement == UnitVector3Int.zero ? 0 : 1;
                    var ps = coll.evisceration_ps[index];
                    if (ps == null)
                    {
                        ps = Instantiate(index == 0 ?
                            fixedEviscerationParticleSystem : movingEviscerationParticleSystem,
                            transform);
                        ps.gameObject.SetActive(true);
                        // The particles take the material of the block's prefab, so the debris
                        // matches the block.
                        ps.GetComponent<ParticleSystemRenderer>().sharedMaterial =
                            coll.prefab.GetComponent<Renderer>().sharedMaterial;
                        coll.evisceration_ps[index] = ps;
                    }

                    if (movement != UnitVector3Int.zero)
                    {
                        var shape = ps.shape;
                        shape.rotation = Quaternion.LookRotation((Vector3)(Vector3Int)movement).eulerAngles;
                    }
                    var emit = new ParticleSystem.EmitParams()
                    {
                        position = local_position,
                        applyShapeToPosition = true
                    };

                    ps.Emit(emit, num);
                }
            }
        }

        /// <summary>
        /// Reuses the Mesh created by PrepareClear; when the line mesh is empty, the old content
        /// stays in the Mesh but the object is hidden.
        /// </summary>
        void CopyLineMesh(Geom.LineMesh line_mesh, MeshFilter mf)
        {
            bool nonempty = line_mesh.NonEmpty;
            if (nonempty)
            {
                Mesh m = mf.sharedMesh;
                m.Clear();
                m.SetVertices(line_mesh.l_vertices);
                m.SetUVs(0, line_mesh.l_uvs);
                m.SetTriangles(line_mesh.l_triangles, 0, calculateBounds: true);
            }
            mf.gameObject.SetActive(nonempty);
        }

        /// <summary>
        /// Plays at most the two nearest instances of each sound name, measured from a point 0.1
        /// ahead of the head in this World's local space. Squared distances are compared, so no
        /// square root is needed. For example, distances 4, 1, 9 keep 1 as nearest and 4 as second.
        /// </summary>
        public void PlayGeometrySounds(Geometry geom1)
        {
            Vector3 audio_listener_pos = transform.InverseTransformPoint(Baroque.GetHeadTransform().position
                + 0.1f * Baroque.GetHeadTransform().forward);

            _SoundPos[] by_name = new _SoundPos[9];
            for (int i = 0; i < by_name.Length; i++)
                by_name[i] = new _SoundPos()
                {
                    dist1 = float.PositiveInfinity,
                    dist2 = float.PositiveInfinity
                };

            foreach (var sfx in geom1.sound_effects)
            {
                var dist2 = (sfx.position - audio_listener_pos).sqrMagnitude;
                // sound_name must cast to an index below 9.
                var name = (int)sfx.sound_name;
                if (by_name[name].dist1 > dist2)
                {
                    by_name[name].dist2 = by_name[name].dist1;
                    by_name[name].pos2 = by_name[name].pos1;
                    by_name[name].dist1 = dist2;
                    by_name[name].pos1 = sfx.position;
                }
                else if (by_name[name].dist2 > dist2)
                {
                    by_name[name].dist2 = dist2;
                    by_name[name].pos2 = sfx.position;
                }
            }

            /* reduce music volume if supercharged */
            if (by_name[6].dist1 != float.PositiveInfinity)
                SceneLoader.ReduceMusicVolume(0f);

            for (int fx_i = 0; fx_i < by_name.Length; fx_i++)
            {
                if (by_name[fx_i].dist1 == float.PositiveInfinity)
                    continue;
                string sfx_name = Geom.FX_NAMES[fx_i];
                SceneLoader.Play3D(sfx_name, transform.TransformPoint(by_name[fx_i].pos1), 1f, 0.00f);
                if (by_name[fx_i].dist2 != float.PositiveInfinity)
                    SceneLoader.Play3D(sfx_name, transform.TransformPoint(by_name[fx_i].pos2), 1f, 0.05f);
            }
        }

        void UninstallCommandBuffer()
        {
            // command_buffer_installed being non-null shows the buffer exists; after release,
            // DrawMeshInstanced creates a new one on its next call.
            if (command_buffer_installed != null)
            {
                foreach (Camera camera in command_buffer_installed)
                    if (camera)
                        camera.RemoveCommandBuffer(CameraEvent.AfterDepthNormalsTexture, command_buffer);
                command_buffer_installed = null;
                command_buffer.Release();
                command_buffer = null;
            }
        }

        /// <summary>
        /// For each active controller, adds the blocks of the nearest highlighted group to the
        /// selection Colls; pusher extensions go to selext_coll. Only one controller searches per
        /// call, alternating. For example, from -1 both search and controller 1's result is cached;
        /// the next call reuses controller 1's list and searches for controller 0. The call after
        /// that reuses controller 0's list.
        /// </summary>
        void AddDisplayProductGroups(Coll sel_coll, Coll selext_coll)
        {
            int active_controller_num = cache_controller_num == 1 ? 0 : 1;
            List<Block> active_blocks = null;
            foreach (Controller ctrl in Baroque.GetControllers())
            {
                if (!ctrl.isActiveAndEnabled)
                    continue;

                List<Block> my_blocks = null;
                if (ctrl.index == cache_controller_num)
                {
                    my_blocks = cache_controller_highlight;
                }
                else
                {
                    Vector3 pos = transform.InverseTransformPoint(ctrl.position);

                    Group my_group = null;
                    // Compared against squared distances in FindClosest, so a group counts only
                    // within a squared distance of 0.75.
                    float best_distance = .75f;

                    foreach (Coll coll in block_cells)
                        best_distance = coll.FindClosest(pos, best_distance, ref my_group);

                    if (my_group != null)
                    {
                        if (!cache_group_to_blocks.TryGetValue(my_group, out my_blocks))
                        {
                            my_blocks = new List<Block>();
                            foreach (var block in displaying_blocks)
                                if (block.group == my_group)
                                    my_blocks.Add(block);

                            cache_group_to_blocks.Add(my_group, my_blocks);
                        }
                        if (ctrl.index == active_controller_num)
                            active_blocks = my_blocks;
                    }
                }

                if (my_blocks != null)
                    foreach (var block in my_blocks)
                        AddBlockToCell(block, (block is PusherExtensionBlock) ? selext_coll : sel_coll);
            }
            cache_controller_num = active_controller_num;
            cache_controller_highlight = active_blocks;
        }

        /* command buffer installed to force the camera to render the Depth+Normal buffer even
         in forward mode.
         Indeed, from some reason if editor mode is activated between a frame ends and Camera.Render()
         is called again, th next frame fails assert(g_GBufferColorSurface == NULL) in Unity internals.
         This is fixed by rendering g_GBufferColorSurface upfront.
         */
        CommandBuffer command_buffer;
        HashSet<Camera> command_buffer_installed;

        /// <summary>
        /// Called on every camera's pre-cull. It rebuilds the two selection Colls, then draws every
        /// Coll for this camera. The selection uses the editor selection material when one is
        /// pending, or the group highlight while playing with tools active.
        /// </summary>
        void DrawMeshInstanced(Camera camera)
        {
            if (!camera)
                return;
            Coll selection_cell = GetSelectionCell();
            Coll selection_ext_cell = GetSelectionExtCell();
            selection_cell.Reset();
            selection_ext_cell.Reset();

            /* handle the level editor selection */
            if (selection_mat != null)
            {
                selection_cell.ChangeMaterial(selection_mat);
                foreach (Vector3Int vec in selection)
                    selection_cell.Add(vec, RotationInt.identity, UnitVector3Int.zero);
                selection_currently_displayed_mat = selection_mat;
                selection_mat = null;
            }
            else
            {
                selection_currently_displayed_mat = null;

                /* handle the rotators + controller selection */
                if (is_playing && (SceneLoader.tsel_ui == null || SceneLoader.tsel_ui.tools_activated))
                {
                    selection_cell.ChangeMaterial(SceneLoader.game_prefabs.selectionGroupMaterial);
                    selection_ext_cell.ChangeMaterial(SceneLoader.game_prefabs.selectionGroupMaterial);
                    AddDisplayProductGroups(selection_cell, selection_ext_cell);
                }
                else
                    ClearCacheSelExt();
            }

            if (command_buffer_installed == null)
            {
                command_buffer = new CommandBuffer();
                command_buffer.name = "hack to render Depth+Normals";
                command_buffer_installed = new HashSet<Camera>();
            }
            // The set makes sure the shared buffer is added once per camera;
            // UninstallCommandBuffer removes it from each of them.
            if (!command_buffer_installed.Contains(camera))
            {
                camera.AddCommandBuffer(CameraEvent.AfterDepthNormalsTexture, command_buffer);
                command_buffer_installed.Add(camera);
            }
            command_buffer.Clear();
            // Each Coll multiplies its instance matrices by this, so blocks follow the World's
            // transform and scale.
            var world = transform.localToWorldMatrix;
            foreach (Coll cell in all_cells)
                cell.DrawMeshInstanced(camera, command_buffer, world);
        }

        /* shift time for the Coll objects.  The Coll objects are drawn after a displacement
         that depends on the current shift time. */
        public void SetShiftTime(float delta)
        {
            // Stores one offset per direction for all Colls; delta then moves every translating
            // block along its movement.
            Coll.SetShiftTime(delta);

            if (current_group_rotations.Count > 0)
            {
                /* time-dependent rotation */
                var no_y_rot = Quaternion.Slerp(
                    (Quaternion)new RotationInt(UnitVector3Int.left, UnitVector3Int.forward),
                    Quaternion.identity, delta + 1);
                foreach (var rot_info in current_group_rotations.Values)
                {
                    var backward = (Quaternion)rot_info.rotation;
                    // Expresses the rotation in the group's own frame; the TRS translation keeps
                    // the centre fixed, since center maps to center.
                    var total = backward * no_y_rot * Quaternion.Inverse(backward);

                    rot_info.rendering_matrix = Matrix4x4.TRS(
                        (Vector3)rot_info.center - total * (Vector3)rot_info.center,
                        total, Vector3.one);
                }
            }

            /* change the color of the rotator afterglow too */
            GamePrefabs g = SceneLoader.game_prefabs;
            // -delta runs from 0 at black to 1 at the full afterglow colour; the material is
            // shared, so every rotator using it changes.
            Color c = Color.Lerp(Color.black, g.mat_rotator_afterglow_color, -delta);
            g.mat_rotator_afterglow.SetColor("_EmissionColor", c);
        }

        /* Unity Update() override: flashes the output X indicator */
        void Update()
        {
            Material mat = SceneLoader.game_prefabs.mat_output_x;
            if (mat != null)
            {
                // Sin(Time.time * 8) changes sign every pi/8 s, about 0.39 s, alternating white
                // and red.
                if (Mathf.Sin(Time.time * 8) < 0.0f)
                    mat.color = Color.white;
                else
                    mat.color = Color.red;
            }
        }

        public static void StartLoadingBackgroundScene()
        {
            string s;
            // Unknown names are logged and replaced by the red background; LoadScene replaces the
            // loaded scenes.
            if (SceneLoader.game_prefabs.levelSettingsPrefab.IsValidBkgndName(
                        level_file.background))
            {
                s = "Bkgnd " + level_file.background;
            }
            else
            {
                Debug.LogError("unknown background sky: " + level_file.background);
                s = "Bkgnd Red";
            }
            SceneManager.LoadScene(s);
        }

        public static void ReloadWorld()
        {
            // The old World stays on screen until the new one's Geometry is ready, and the new one
            // destroys it then.
            World world = SceneLoader.world;
            World old_world = world;

            if (world == null)
            {
                world = Instantiate(SceneLoader.game_prefabs.worldPrefab);
            }
            else
            {
                var position = world.transform.position;
                var rotation = world.transform.rotation;
                var scale = world.transform.localScale;
                // The new instance copies the old transform, so the level does not jump.
                world = Instantiate(SceneLoader.game_prefabs.worldPrefab);
                world.transform.SetPositionAndRotation(position, rotation);
                world.transform.localScale = scale;
            }
            // Set before EnableWorld so any older World still loading sees it is outdated and
            // stops.
            SceneLoader.world = world;
            world.EnableWorld(old_world);
        }

        void OnApplicationQuit()
        {
            SaveModelChanges();
        }

        static float autosave_time;     // static: each edit replaces the World, which must not restart the 30 s

        IEnumerator AutoSave()
        {
            while (true)
            {
                // The deadline is moved only after it has passed: if it is at 100 s and a new
                // World starts at 95 s, it waits 5 s.
                if (autosave_time <= Time.time)
                    autosave_time = Time.time + 30;
                yield return new WaitForSeconds(autosave_time - Time.time);
                SaveModelChanges();
            }
        }

        public static void SaveModelChanges()
        {
            if (model != null && model.modified != Model.Modified.False)
            {
                // Passes whether existing solutions stay valid; the flag is then cleared, so later
                // calls do nothing until the model changes again.
                SceneSetup.SaveSingleModel(model.modified == Model.Modified.SolutionsRemainValid);
                model.MarkNoLongerModified();
            }
        }

        public void ManualPickEffect(Vector3 center, int particles = 25, float scale = 1)
        {
            var emit = new ParticleSystem.EmitParams();
            for (int i = 0; i < particles; i++)
            {
                // Each particle is emitted alone so it gets its own point on a sphere of radius
                // 0.8*scale and an outward velocity of 1.2*scale.
                Vector3 vec = UnityEngine.Random.onUnitSphere;
                emit.position = center + 0.8f * scale * vec;
                emit.velocity = 1.2f * scale * vec;
                weldingParticleSystem.Emit(emit, 1);
            }
        }

        public static UndoStep ApplyForwardStep(UndoStep undo_step)
        {
            // A new forward step discards the redo history; the step's Apply returns its inverse,
            // which becomes the undo.
            undo_redo.redos.Clear();
            UndoStep reverse = undo_step.Apply(model);
            undo_redo.undos.Push(reverse);
            // Rebuilds the display from the changed model.
            World.ReloadWorld();
            return reverse;
        }


        /* a collection of instances of one prefab, drawn with Graphics.DrawMeshInstanced() */
        internal class Coll
        {
            /// <summary>
            /// Its MeshFilter mesh is instanced, and its renderer's material is copied into
            /// evisceration particles.
            /// </summary>
            internal Transform prefab;
            internal Transform parent;
            Mesh draw_mesh;
            DrawCall[] draw_calls;

            /// <summary>
            /// Instances per draw call, below Unity's 1023-matrix limit for
            /// Graphics.DrawMeshInstanced.
            /// </summary>
            const int NUM_MATRICES = 500;

            /// <summary>
            /// Index 0 for blocks in non-moving groups, index 1 for moving ones; created lazily by
            /// UpdateBlocks.
            /// </summary>
            internal ParticleSystem[] evisceration_ps = new ParticleSystem[2];

            /// <summary>
            /// rotation_infos and highlight_groups run parallel to entries, padded with null up to
            /// each filled index, and may be shorter than entries.
            /// </summary>
            List<Entry> entries = new List<Entry>();
            List<Geom.GroupRotationInfo> rotation_infos = new List<Geom.GroupRotationInfo>();
            List<Group> highlight_groups = new List<Group>();

            /// <summary>
            /// Scratch buffer reused by every Coll; it is filled and flushed within one
            /// DrawMeshInstanced call.
            /// </summary>
            static Matrix4x4[] matrices = new Matrix4x4[NUM_MATRICES];
            /// <summary>
            /// 64 rotation matrices indexed by the rotation byte.
            /// </summary>
            static readonly Matrix4x4[] ROTATE = _MakeRotationMatrices();
            /// <summary>
            /// Offset per movement byte, rewritten by SetShiftTime for each step direction; slots
            /// never written stay at the zero vector.
            /// </summary>
            static Vector3[] deltaTime = new Vector3[8];

            internal struct DrawCall
            {
                internal Material mat;
                internal int submesh_index;
                internal ShadowCastingMode cast_shadows;
                internal bool receive_shadows;
            }

            struct Entry
            {
                internal Vector3 position;
                internal byte rotation;
                internal byte movement;     // 255 means 'use rotation_infos'
            }

            /// <summary>
            /// One draw call per material of the prefab's renderer, with submesh index equal to the
            /// material index and shadows on.
            /// </summary>
            internal Coll(Transform prefab, Transform parent)
                : this(prefab, parent, StdDrawCalls(prefab))
            {
            }

            internal Coll(Transform prefab, Transform parent, DrawCall[] draw_calls)
            {
                this.prefab = prefab;
                this.parent = parent;
                // The prefab must have a MeshFilter.
                draw_mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
                this.draw_calls = draw_calls;
            }

            static DrawCall[] StdDrawCalls(Transform prefab,
                ShadowCastingMode cast_shadows = ShadowCastingMode.On, bool receive_shadows = true)
            {
                Material[] mats = prefab.GetComponent<Renderer>().sharedMaterials;
                var result = new DrawCall[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                    result[i] = new DrawCall()
                    {
                        mat = mats[i],
                        submesh_index = i,
                        cast_shadows = cast_shadows,
                        receive_shadows = receive_shadows
                    };
                return result;
            }

            internal void ChangeMaterial(Material mat)
            {
                // Changes only the first draw call, and the change is visible to any Coll sharing
                // the same array.
                draw_calls[0].mat = mat;
            }

            /// <summary>
            /// Clears entries and both parallel lists; the draw calls and particle systems are
            /// kept.
            /// </summary>
            internal void Reset()
            {
                entries.Clear();
                rotation_infos.Clear();
                highlight_groups.Clear();
            }

            void Add(Vector3 position, RotationInt rotation, byte movement, Group group)
            {
                entries.Add(new Entry()
                {
                    position = position,
                    rotation = rotation.ToByte(),
                    movement = movement
                });
                // Padding example: with 3 entries, a group for index 2 pads highlight_groups to 2
                // items, then adds the group at index 2.
                if (group != null)
                {
                    int index = entries.Count - 1;
                    while (highlight_groups.Count < index)
                        highlight_groups.Add(null);
                    highlight_groups.Add(group);
                }
            }

            internal void Add(Vector3Int position, RotationInt rotation, UnitVector3Int movement, Group group = null)
            {
                Add((Vector3)position, rotation, movement.ToByte(), group);
            }

            internal void AddRotInfo(Vector3Int position, RotationInt rotation, Geom.GroupRotationInfo rot_info,
                Group group = null)
            {
                // Index taken before Add so it matches the new entry's position in entries.
                int index = entries.Count;
                Add((Vector3)position, rotation, (byte)255, group);
                while (rotation_infos.Count < index)
                    rotation_infos.Add(null);
                rotation_infos.Add(rot_info);
            }

            internal static void SetShiftTime(float shift_time)
            {
                // Static, so one call updates every Coll. With shift -0.5, the right step's slot
                // becomes (-0.5, 0, 0).
                foreach (UnitVector3Int step in UnitVector3Int.steps)
                    deltaTime[step.ToByte()] = (Vector3)(Vector3Int)step * shift_time;
            }

            /// <summary>
            /// Draws the first count matrices once per draw call (submesh and material), then
            /// returns 0 so the caller's counter restarts.
            /// </summary>
            int _Flush(Camera camera, CommandBuffer cmdbuf, int count)
            {
                foreach (var dc in draw_calls)
                    Graphics.DrawMeshInstanced(draw_mesh, dc.submesh_index, dc.mat, matrices, count,
                        null, dc.cast_shadows, dc.receive_shadows, LAYER_LEVEL_DISPLAY, camera);
                return 0;
            }

            /// <summary>
            /// Each instance matrix is the entry's rotation, translated either to position plus the
            /// shift-time offset, or to position followed by the group's rotation matrix. It is
            /// then placed by world_matrix. Batches flush every 500, so 1200 entries draw in
            /// batches of 500, 500 and 200.
            /// </summary>
            internal void DrawMeshInstanced(Camera camera, CommandBuffer cmdbuf, Matrix4x4 world_matrix)
            {
                int count = 0;
                int n = entries.Count;
                for (int i = 0; i < n; i++)
                {
                    Entry entry = entries[i];
                    Matrix4x4 m = ROTATE[entry.rotation];
                    if (entry.movement != 255)
                    {
                        Vector3 p = entry.position + deltaTime[entry.movement];
                        m.SetColumn(3, new Vector4(p.x, p.y, p.z, 1f));
                    }
                    else
                    {
                        Vector3 p = entry.position;
                        m.SetColumn(3, new Vector4(p.x, p.y, p.z, 1f));
                        // rotation_infos[i] exists here because AddRotInfo pads the list up to
                        // each 255 entry.
                        m = rotation_infos[i].rendering_matrix * m;
                    }
                    matrices[count++] = world_matrix * m;
                    if (count == NUM_MATRICES)
                        count = _Flush(camera, cmdbuf, count);
                }
                if (count > 0)
                    _Flush(camera, cmdbuf, count);
            }

            static Matrix4x4[] _MakeRotationMatrices()
            {
                var result = new Matrix4x4[64];
                // Rotation bytes with no quaternion in RotationInt._quaternion get this fixed
                // 45/45/45 degree rotation instead.
                Matrix4x4 invalid = Matrix4x4.Rotate(Quaternion.Euler(45f, 45f, 45f));
                for (int i = 0; i < 64; i++)
                {
                    Quaternion? q = RotationInt._quaternion[i];
                    if (q.HasValue)
                        result[i] = Matrix4x4.Rotate(q.Value);
                    else
                        result[i] = invalid;
                }
                return result;
            }

            /// <summary>
            /// Checks entries that carry a highlight group at their shifted or rotated local
            /// position, as drawn. It keeps the closest group within the squared-distance threshold
            /// and returns the updated threshold, so chained calls across Colls find one overall
            /// winner.
            /// </summary>
            internal float FindClosest(Vector3 local_pos, float closest_dist2, ref Group closest)
            {
                for (int i = highlight_groups.Count - 1; i >= 0; i--)
                {
                    if (highlight_groups[i] == null)
                        continue;

                    Entry entry = entries[i];
                    Vector3 p = entry.position;
                    if (entry.movement != 255)
                        p += deltaTime[entry.movement];
                    else
                        p = rotation_infos[i].rendering_matrix.MultiplyPoint(p);

                    float dist2 = (p - local_pos).sqrMagnitude;
                    if (dist2 <= closest_dist2)
                    {
                        // Lowering by 0.001 means a later candidate must be closer by that margin,
                        // so ties keep the first match found; the scan runs from the last entry
                        // backwards.
                        closest_dist2 = dist2 - 0.001f;
                        closest = highlight_groups[i];
                    }
                }
                return closest_dist2;
            }
        }

        /// <summary>
        /// The nearest and second nearest positions of one sound name, with squared distances that
        /// start at infinity to mean "none".
        /// </summary>
        struct _SoundPos
        {
            internal Vector3 pos1;
            internal Vector3 pos2;
            internal float dist1;
            internal float dist2;
        }
    }
}
