using System;
using System.Collections.Generic;
using UnityEngine;
using ETouchpadHighlight = NanIndustryVR.CustomizeController.ETouchpadHighlight;

namespace NanIndustryVR
{
    /// <summary>
    /// Blocks, products, walls, frames, the World prefab and the other small prefabs.
    /// </summary>
    public static partial class GameAssets
    {
        /// <summary>
        /// The looks of the block tags, indexed by tag (see the block classes' TAG constants).
        /// </summary>
        static string[] BlockNames()
        {
            var names = new List<string> {
                "platform", "conveyor", "welder", "sensor", "conduit", "pusher", "blocker",
                "pusher extension", "blocker extension", "eviscerator", "input conveyor",
                "sensor unpowered", "conduit powered",
            };
            for (int tag = OutputNumberBlock.TAG0; tag <= OutputNumberBlock.TAG10; tag++)
                names.Add(tag == OutputNumberBlock.TAG0 ? "output done" : "output " + (tag - OutputNumberBlock.TAG0) + " to go");
            names.AddRange(new[] { "output wrong", "rotator", "rotator turning", "rotator afterglow",
                                   "arrow", "arrow stop", "miller" });
            return names.ToArray();
        }
        static readonly string[] BLOCK_NAMES = BlockNames();

        /// <summary>
        /// Product 12 also stands for every kind without a prefab. The miller turns 0 into 7 and
        /// 10 into 11, cut on one side: those two fit an output only the right way round.
        /// </summary>
        const int PRODUCT_COUNT = 13;
        static readonly int[] ONE_WAY_PRODUCTS = { 7, 11 };
        const int WALL_KINDS = 4;

        static Material[] block_materials;
        static Mesh[] block_meshes;

        static void CreateMaterials(GamePrefabs p)
        {
            p.standardShader = Shader.Find("Standard");
            var line_shader = Shader.Find("Unlit/Color");
            var fade = new Color(1, 1, 1, 0.5f);

            p.blackBackFaceMaterial = Mat("black back face", Color.black);
            p.conduitLaserMaterial = Mat("conduit laser", new Color(1, 0.2f, 0.2f), line_shader);
            p.conduitLaserHighlightMaterial = Mat("conduit laser highlight", new Color(1, 0.6f, 0.6f), line_shader);
            p.conduitHighlightMaterial = Mat("conduit highlight", new Color(0.6f, 0.8f, 1));
            p.conduitMetalHighlightMaterial = Mat("conduit metal highlight", new Color(0.9f, 0.9f, 1));
            p.evisceratorMaterial = Mat("eviscerator", new Color(0.5f, 0.3f, 0.3f));
            p.evisceratorLineMaterial = Mat("eviscerator line", new Color(1, 0.3f, 0), line_shader);
            p.millLineMeterial = Mat("mill line", new Color(1, 0.8f, 0), line_shader);
            p.transparentZMaterial = Mat("transparent z", new Color(0, 0, 0, 0));
            p.transparentInputMaterial = Mat("transparent input", new Color(0.3f, 1, 0.3f, 0.3f));
            p.transparentOutputMaterial = Mat("transparent output", new Color(0.3f, 0.3f, 1, 0.3f));
            p.generalFadeMaterial = Mat("general fade", fade, Shader.Find("Standard Fade"));
            p.selectionNormalMaterial = Mat("selection normal", new Color(1, 1, 1, 0.4f));
            p.selectionActiveMaterial = Mat("selection active", new Color(1, 1, 0, 0.5f));
            p.selectionMovingMaterial = Mat("selection moving", new Color(0, 1, 1, 0.5f));
            p.selectionGroupMaterial = Mat("selection group", new Color(1, 1, 1, 0.25f));
            p.QLaserMaterial = Mat("electricity", new Color(0.5f, 0.8f, 1), line_shader);
            p.QWelderMaterial = Mat("weld", new Color(1, 0.9f, 0.5f), line_shader);

            p.wallMaterials = new Material[WALL_KINDS];
            for (int k = 0; k < WALL_KINDS; k++)
                p.wallMaterials[k] = Mat("wall " + k, Hue(k, WALL_KINDS, 0.15f, 0.7f));
        }

        /// <summary>
        /// One prefab per tag, showing its mesh on its own root. GamePrefabs.Initialize reads the
        /// vertices of the conduit (two submeshes, metal and glass) and of the eviscerator, so
        /// those two are small cubes; the rotator's turning look glows (_EmissionColor).
        /// </summary>
        static void CreateBlocks(GamePrefabs p)
        {
            int n = BLOCK_NAMES.Length;
            p.prebuiltBlockPrefabs = new Transform[n];
            block_materials = new Material[n];
            block_meshes = new Mesh[n];
            for (int tag = 0; tag < n; tag++)
            {
                string name = BLOCK_NAMES[tag];
                var mat = block_materials[tag] = Mat(name, Hue(tag, n));
                var mats = new[] { mat };
                Mesh mesh;
                if (tag == ConduitBlock.TAG)
                {
                    mesh = CubeMesh(name, 2);
                    mats = new[] { Mat("conduit metal", new Color(0.7f, 0.7f, 0.75f)), mat };
                }
                else if (tag == EvisceratorBlock.TAG)
                    mesh = CubeMesh(name, 1);
                else
                    mesh = Mesh(name);
                if (tag == RotatorBlock.TAG_ACTIVE)
                    mat.SetColor("_EmissionColor", new Color(1, 0.7f, 0.2f));
                block_meshes[tag] = mesh;
                p.prebuiltBlockPrefabs[tag] = MeshPrefab("block " + name, mesh, mats);
            }

            p.products = new ProductDefinition[PRODUCT_COUNT];
            for (int k = 0; k < PRODUCT_COUNT; k++)
            {
                string name = k == 9 ? "product 9 (metal)" : "product " + k;
                var product = ScriptableObject.CreateInstance<ProductDefinition>();
                product.name = name;
                product.prefab = MeshPrefab(name, Mesh(name), Mat(name, Hue(k, PRODUCT_COUNT, 0.8f, 0.8f)));
                // A set bit refuses the rotation (see ProductDefinition): the one-way products
                // take only the identity.
                product.rotationMask = Array.IndexOf(ONE_WAY_PRODUCTS, k) >= 0
                    ? ~(1UL << (63 - RotationInt.identity.ToByte())) : 0UL;
                p.products[k] = product;
            }
        }

        static Overlay OverlayPrefab(string name, Color color)
        {
            return Add<Overlay>(MeshPrefab(name, Mesh(name), Mat(name, color)).gameObject);
        }

        static void CreateFrames(GamePrefabs p)
        {
            p.frameAddPrefab = OverlayPrefab("frame add", new Color(0.2f, 1, 0.2f));
            p.frameRemovePrefab = OverlayPrefab("frame remove", new Color(1, 0.2f, 0.2f));
            p.framePreRemovePrefab = OverlayPrefab("frame pre-remove", new Color(1, 0.6f, 0.2f));
            p.framePreSelectingPrefab = OverlayPrefab("frame pre-selecting", new Color(0.6f, 0.8f, 1));
            p.frameSelectingPrefab = OverlayPrefab("frame selecting", new Color(0.2f, 0.5f, 1));
            // Drawn with the selection materials that World puts on them.
            p.frameSelectionPrefab = MeshPrefab("frame selection", Mesh("frame selection"), p.selectionNormalMaterial);
            p.frameSelectionExtPrefab = MeshPrefab("frame selection extension", Mesh("frame selection extension"), p.selectionNormalMaterial);
        }

        static ParticleSystem Particles(GameObject parent, string name, Material mat, bool active)
        {
            var go = Node(parent.transform, name);
            var ps = Add<ParticleSystem>(go);
            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            go.SetActive(active);
            return ps;
        }

        /// <summary>
        /// A block is one unit of the World, which is a tenth of a metre. The evisceration
        /// particle systems are inactive templates that World copies per block look.
        /// </summary>
        static World CreateWorld()
        {
            var go = Prefab("World");
            go.transform.localScale = Vector3.one * 0.1f;
            var world = Add<World>(go);
            world.weldMeshFilter = Model(go.transform, "weld mesh", Mesh("weld"), prefabs.QWelderMaterial).GetComponent<MeshFilter>();
            world.electricityMeshFilter = Model(go.transform, "electricity mesh", Mesh("electricity"), prefabs.QLaserMaterial).GetComponent<MeshFilter>();
            world.weldingParticleSystem = Particles(go, "welding particles", prefabs.QWelderMaterial, true);
            world.fixedEviscerationParticleSystem = Particles(go, "fixed evisceration particles", prefabs.evisceratorMaterial, false);
            world.movingEviscerationParticleSystem = Particles(go, "moving evisceration particles", prefabs.evisceratorMaterial, false);
            return world;
        }

        /// <summary>
        /// One touchpad icon per highlight, all hidden until CustomizeController shows one.
        /// </summary>
        static CustomizeController CreateCustomizeController()
        {
            var go = Prefab("customize controller");
            var cc = Add<CustomizeController>(go);
            var values = (ETouchpadHighlight[])Enum.GetValues(typeof(ETouchpadHighlight));
            cc.touchpadIcons = Array.ConvertAll(values, value => {
                string name = "touchpad " + value;
                var icon = Model(go.transform, name, Mesh(name), Mat(name, Hue((int)value, values.Length)));
                icon.transform.localPosition = new Vector3(0, 0.01f, -0.05f);
                icon.SetActive(false);
                return icon;
            });
            return cc;
        }

        /// <summary>
        /// Tutorial.MaybeStartTutorial uses the texts 0 to 21. They are placed in the World's
        /// units above the level, except 2, 4 and 6, which stay beside the tool menu.
        /// </summary>
        const int TUTORIAL_COUNT = 22;
        static readonly int[] TUTORIALS_NEAR_MENU = { 2, 4, 6 };

        static Transform[] CreateTutorials()
        {
            var result = new Transform[TUTORIAL_COUNT];
            for (int n = 0; n < TUTORIAL_COUNT; n++)
            {
                var go = Prefab("tutorial " + n);
                go.transform.localPosition = Array.IndexOf(TUTORIALS_NEAR_MENU, n) >= 0
                    ? new Vector3(0, 0.2f, 0.05f) : new Vector3(0, 3, 0);
                AddText(Canvas(go.transform, "Canvas"), "Text", Vector3.zero);
                result[n] = go.transform;
            }
            return result;
        }
    }
}
