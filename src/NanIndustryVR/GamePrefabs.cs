/*
 * Turns the inspector-assigned block and product prefabs into the runtime prefab set and prepared
 * draw data. Initialize copies prebuiltBlockPrefabs into blockPrefabs, then the PreprocessPrefab
 * methods replace chosen slots with altered clones, and PreprocessTransparentMaterials builds
 * per-product transparent draw-call tables. The clones hang under one inactive, persistent parent
 * from GetPrefabParent. Those steps rely on blockPrefabs having been filled first.
 * GetTransparentVersion keeps a material cache that lives as long as this asset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace NanIndustryVR {
[CreateAssetMenu(fileName = "GamePrefabs.asset", menuName = "NanIndustryVR/GamePrefabs", order = 999)]
public class GamePrefabs : ScriptableObject {
	
	/// <summary>
	/// Loads from Resources on every access; nothing is cached.
	/// </summary>
	public Transform cameraRig {get {return Resources.Load<Transform>("[OVRCameraRig]"); }}
	
	public Material blackBackFaceMaterial, conduitLaserMaterial, conduitLaserHighlightMaterial,
		conduitHighlightMaterial, conduitMetalHighlightMaterial,
		evisceratorMaterial, evisceratorLineMaterial, millLineMeterial, transparentZMaterial, transparentInputMaterial, transparentOutputMaterial;
	public Overlay frameAddPrefab, frameRemovePrefab, framePreRemovePrefab;
	public Transform frameSelectionPrefab, frameSelectionExtPrefab;
	public Transform[] prebuiltBlockPrefabs;
	public ProductDefinition[] products;
	public Material[] wallMaterials;
	public Transform[] completePusherPrefabs;
	public World worldPrefab;
	public CustomizeController customizeController;
	public ToolSelectionUI toolSelectionUI, speedSelectionUI, worldEditorUI;
	public Shader standardShader, standardHighVisShader;
	public Material generalFadeMaterial, internalDepthNormalsMaterial;
	
	public Overlay framePreSelectingPrefab, frameSelectingPrefab;
	public Material selectionNormalMaterial, selectionActiveMaterial, selectionMovingMaterial, selectionGroupMaterial;
	public Transform missingToolPrefab, eventSystemPrefab;
	public LevelSettings levelSettingsPrefab;
	public LevelSharing levelSharingPrefab;
	public LevelSuccess levelSuccessPrefab;
	public Transform soundEffectsPrefab;
	public string[] skyboxNames;
	public Material[] skyboxMaterials;
	public Transform[] tutorials;
	
	public Material QLaserMaterial, QWelderMaterial;
	
	/// <summary>
	/// Working copy of prebuiltBlockPrefabs in which Initialize replaces slots 4, 9, 12, 24, 27 and
	/// 30 with clones, leaving the asset's own array unchanged.
	/// </summary>
	internal Transform[] blockPrefabs;
	/// <summary>
	/// One entry per product, indexed like products; each inner array is the draw list built by
	/// PreprocessTransparentMaterials, and a product without a prefab leaves a null entry.
	/// </summary>
	internal World.Coll.DrawCall[][] transparent_drawcalls, transp_play_input_drawcalls, transp_play_output_drawcalls;
	internal Material mat_output_x, mat_rotator_afterglow;
	internal Color mat_rotator_afterglow_color;
	
	/// <summary>
	/// Must run before blockPrefabs or the draw-call tables are read. The copy has to come first
	/// because the conduit, output and rotator steps read their source prefab from blockPrefabs.
	/// Calling it again starts over from prebuiltBlockPrefabs but reuses mat_transp_cache.
	/// </summary>
	public void Initialize() {
		blockPrefabs = new Transform[prebuiltBlockPrefabs.Length];
		for(int i=0; i<prebuiltBlockPrefabs.Length; i++) {
			blockPrefabs[i] = prebuiltBlockPrefabs[i];
		}
		PreprocessPrefabConduit();
		PreprocessPrefabEviscerator(9);
		PreprocessPrefabEviscerator(30);
		PreprocessPrefabOutputX();
		PreprocessPrefabRotator();
		transparent_drawcalls = PreprocessTransparentMaterials(null);
		transp_play_input_drawcalls = PreprocessTransparentMaterials(transparentInputMaterial);
		transp_play_output_drawcalls = PreprocessTransparentMaterials(transparentOutputMaterial);
	}
	
	Transform _prefab_parent;
	/// <summary>
	/// Created on first use, kept across scene loads and deactivated, so clones parented here stay
	/// inactive in the hierarchy and neither render nor run while they serve as templates.
	/// </summary>
	public Transform GetPrefabParent() {
		if(_prefab_parent == null) {
			_prefab_parent = new GameObject("prefabs").transform;
			DontDestroyOnLoad(_prefab_parent.gameObject);
			_prefab_parent.gameObject.SetActive(false);
		}
		return _prefab_parent;
	}
	
	/// <summary>
	/// Clones prefab 4 and adds a third submesh of line segments: four points on a radius 0.3
	/// circle, each at depths 0.44 and 0.25. The result goes to slot 4 with the laser material and
	/// to slot 12 with highlight materials, and both share one mesh.
	/// </summary>
	void PreprocessPrefabConduit() {
		var trans_laser = blockPrefabs[4];
		var result_laser = Instantiate(trans_laser.transform, GetPrefabParent());
		
		// The mesh is copied so the edits leave the prefab's shared mesh untouched.
		var mesh = Instantiate(result_laser.GetComponent<MeshFilter>().sharedMesh);
		var vertex_list = new List<Vector3>();
		mesh.GetVertices(vertex_list);
		var base_vert_count = vertex_list.Count;
		// Vertex base+2i is point i at z 0.44 and base+2i+1 is the same point at z 0.25; angles
		// step by a quarter turn, so i=0 gives (0, 0.3) and i=1 gives (0.3, ~0).
		for(int i=0; i<4; i++) {
			var angle = i * 2 * Mathf.PI / 4;
			var laser_start = new Vector3(Mathf.Sin(angle) * 0.3f, Mathf.Cos(angle) * 0.3f, 0.44f);
			vertex_list.Add(laser_start);
			laser_start.z = 0.25f;
			vertex_list.Add(laser_start);
		}
		mesh.SetVertices(vertex_list);
		var lines = new List<int>();
		for(int i=0; i<4; i++) {
			for(int n=0; n<2; n++) {
				// Joins point i to point i-1, wrapping i=0 to point 3; for i=1, n=0 this adds the
				// segment base+0 to base+2, which closes one square at each depth.
				lines.Add(base_vert_count + ((i > 0 ? i : 4)-1) * 2 + n);
				lines.Add(base_vert_count + i * 2 + n);
			}
		}
		mesh.subMeshCount += 1;
		mesh.SetIndices(lines.ToArray(), MeshTopology.Lines, mesh.subMeshCount - 1, writeBounds:true);
		// Passing true frees the CPU-side copy, so the mesh can no longer be read or edited from
		// script afterwards.
		mesh.UploadMeshData(true);
		result_laser.GetComponent<MeshFilter>().sharedMesh = mesh;
		var rend = result_laser.GetComponent<MeshRenderer>();
		var original_mats = rend.sharedMaterials;
		// Assumes the original renderer has at least two materials; the third lines up with the
		// new line submesh.
		rend.sharedMaterials = new Material[] { original_mats[0], original_mats[1], conduitLaserMaterial };
		
		blockPrefabs[4] = result_laser;
		
		result_laser = Instantiate(trans_laser.transform, GetPrefabParent());
		result_laser.GetComponent<MeshFilter>().sharedMesh = mesh;
		result_laser.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { conduitMetalHighlightMaterial, conduitHighlightMaterial, conduitLaserHighlightMaterial };
		blockPrefabs[12] = result_laser;
	}
	
	/// <summary>
	/// Always starts from prebuiltBlockPrefabs[9] and writes to blockPrefabs[target_tag], adding
	/// five rings of four line segments as submesh 1. Tag 30 gets fixed-height rectangles whose
	/// near edge x0 moves with depth; other tags get squares that shrink.
	/// </summary>
	void PreprocessPrefabEviscerator(int target_tag) {
		var result_env = Instantiate(prebuiltBlockPrefabs[9].transform, GetPrefabParent().transform);
		
		var mesh = Instantiate(result_env.GetComponent<MeshFilter>().sharedMesh);
		var vertex_list = new List<Vector3>();
		var index_list = new List<int>();
		mesh.GetVertices(vertex_list);
		
		for(int n=1; n<=5; n++) {
			var vcount = vertex_list.Count;
			if(target_tag == 30) {
				// For n=1..5, z runs from about 0.65 to about 1.26 in this branch.
				float f = n / 5.9f;
				var z = 0.5f + f * 0.9f;
				var x0 = 0.92f - z;
				var y = 0.5612712f;
				vertex_list.Add(new Vector3(x0, y, z));
				vertex_list.Add(new Vector3(-0.47f, y, z));
				vertex_list.Add(new Vector3(-0.47f, -y, z));
				vertex_list.Add(new Vector3(x0, -y, z));
			} else {
				float f = n / 5.1f;
				var z = 0.5f + f * 0.9f;
				// Half-width shrinks as f nears 1: n=1 gives about 0.42, n=5 about 0.11.
				var a = Mathf.Pow(1 - f, 0.35f) * 0.45f;
				vertex_list.Add(new Vector3(a, a, z));
				vertex_list.Add(new Vector3(-a, a, z));
				vertex_list.Add(new Vector3(-a, -a, z));
				vertex_list.Add(new Vector3(a, -a, z));
			}
			index_list.Add(vcount);
			index_list.Add(vcount + 1);
			index_list.Add(vcount + 1);
			index_list.Add(vcount + 2);
			index_list.Add(vcount + 2);
			index_list.Add(vcount + 3);
			index_list.Add(vcount + 3);
			index_list.Add(vcount);
		}
		mesh.SetVertices(vertex_list);
		// Setting the count to 2 keeps submesh 0 as it was and makes index 1 the line submesh,
		// which matches the two-entry material array below.
		mesh.subMeshCount = 2;
		mesh.SetIndices(index_list.ToArray(), MeshTopology.Lines, 1, writeBounds:true);
		mesh.UploadMeshData(true);
		result_env.GetComponent<MeshFilter>().sharedMesh = mesh;
		result_env.GetComponent<MeshRenderer>().sharedMaterials = new Material[] {
			evisceratorMaterial, target_tag == 30 ? millLineMeterial : evisceratorLineMaterial
		};
		blockPrefabs[target_tag] = result_env;
	}
	
	/// <summary>
	/// Gives the slot-24 clone its own material copy in mat_output_x, so changing that copy leaves
	/// the source material asset unchanged.
	/// </summary>
	void PreprocessPrefabOutputX() {
		var result = Instantiate(blockPrefabs[24].transform, GetPrefabParent());
		var mr = result.GetComponentInChildren<MeshRenderer>();
		this.mat_output_x = Instantiate(mr.sharedMaterial);
		mr.sharedMaterial = this.mat_output_x;
		blockPrefabs[24] = result;
	}
	
	/// <summary>
	/// Reads slot 26 and stores the clone in slot 27. The emission colour is saved beforehand so
	/// the material copy can later be reset to it.
	/// </summary>
	void PreprocessPrefabRotator() {
		var result = Instantiate(blockPrefabs[26].transform, GetPrefabParent());
		var mr = result.GetComponentInChildren<MeshRenderer>();
		this.mat_rotator_afterglow = Instantiate(mr.sharedMaterial);
		this.mat_rotator_afterglow_color = this.mat_rotator_afterglow.GetColor("_EmissionColor");
		mr.sharedMaterial = this.mat_rotator_afterglow;
		blockPrefabs[27] = result;
	}
	
	/// <summary>
	/// Keyed by source material and filled only by GetTransparentVersion.
	/// </summary>
	Dictionary<Material, Material> mat_transp_cache = new Dictionary<Material, Material>();
	
	/// <summary>
	/// With base_mat null, each product material goes through GetTransparentVersion. Otherwise it
	/// becomes a copy of base_mat in the product's colour at alpha 0.3, and equal colours share one
	/// copy within this call only. Each product's list begins with one transparentZMaterial call
	/// per mesh submesh, then adds one call per renderer material, none of which casts or receives
	/// shadows.
	/// </summary>
	World.Coll.DrawCall[][] PreprocessTransparentMaterials(Material base_mat) {
		var mat_cache = base_mat != null ? new Dictionary<Color, Material> { } : null;
		var trans_drawcalls = new World.Coll.DrawCall[products.Length][];
		for(var k=0; k<products.Length; k++) {
			var product = products[k].prefab;
			if(product == null) continue;
			int nsubmeshes = product.GetComponent<MeshFilter>().sharedMesh.subMeshCount;
			var materials = product.GetComponent<Renderer>().sharedMaterials;
			var trans_drawcall = new World.Coll.DrawCall[nsubmeshes + materials.Length];
			for(int i=0; i<nsubmeshes; i++) {
				trans_drawcall[i] = new World.Coll.DrawCall { mat = transparentZMaterial, submesh_index = i,
					cast_shadows = ShadowCastingMode.Off, receive_shadows = false };
			}
			for(int i=0; i<materials.Length; i++) {
				Material mat = materials[i];
				if(base_mat == null) {
					mat = GetTransparentVersion(mat, true);
				} else {
					var c = mat.color;
					c.a = 0.3f;
					if(!mat_cache.TryGetValue(c, out mat)) {
						mat_cache[c] = mat = new Material(base_mat);
						mat.color = c;
					}
				}
				trans_drawcall[nsubmeshes + i] = new World.Coll.DrawCall { mat = mat, submesh_index = i,
					cast_shadows = ShadowCastingMode.Off, receive_shadows = false };
			}
			trans_drawcalls[k] = trans_drawcall;
		}
		return trans_drawcalls;
	}
	
	/// <summary>
	/// Materials not using standardShader come back unchanged. Others become a copy of
	/// generalFadeMaterial with the source colour at alpha 0.5 and its main texture, or failing
	/// that its _MetallicGlossMap. The cache key is the source material alone, so a later call
	/// returns the copy made first whatever uses_z_buffer is.
	/// </summary>
	public Material GetTransparentVersion(Material mat, bool uses_z_buffer) {
		if(mat.shader != standardShader) return mat;
		Material result;
		if(mat_transp_cache.TryGetValue(mat, out result)) return result;
		var tf = mat.mainTexture;
		if(tf == null) tf = mat.GetTexture("_MetallicGlossMap");
		result = new Material(generalFadeMaterial);
		if(uses_z_buffer) result.renderQueue = 3025;
		
		var color = mat.color;
		color.a = 0.50f;
		result.color = color;
		result.mainTexture = tf;
		
		mat_transp_cache.Add(mat, result);
		return result;
	}
}}
