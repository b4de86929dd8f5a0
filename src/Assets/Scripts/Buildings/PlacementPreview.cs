/*
 * Shows a tinted, non-interactive copy of a building prefab at a position, together with a range
 * ring. Show rebuilds the copy only when the data or seed changes; otherwise it just moves and
 * recolours the copy. Rebuild instantiates the prefab under a hidden root and generates its
 * voxels. It then disables its behaviours, removes its physics and assigns one shared transparent
 * material, which this component creates and destroys.
 */
using UnityEngine;

namespace Fortress.Buildings
{
    /// <summary>Player-facing placement ghost with its range ring.</summary>
    public class PlacementPreview : MonoBehaviour
    {
        [SerializeField] Color validColor = new Color(0.45f, 0.85f, 0.55f, 0.55f);
        [SerializeField] Color blockedColor = new Color(0.85f, 0.35f,0.32f,0.5f);
        [SerializeField] Color unaffordableColor = new Color(0.9f,0.75f,0.35f,0.5f);
        [SerializeField] RangeRing rangeRing;
        GameObject ghostRoot, ghostInstance;
        Material ghostMaterial;
        BuildingData currentData;
        int currentSeed;

        void Awake(){ ghostRoot=new GameObject("Placement Ghost"); ghostRoot.transform.SetParent(transform,false); ghostRoot.SetActive(false); }
        void OnDestroy(){ if(ghostMaterial!=null) Destroy(ghostMaterial); }
        /// <summary>
        /// Blocked overrides affordability when choosing the tint. The ring reuses that tint at
        /// full alpha, and it is hidden when the building is blocked or the range is 0.01 or less.
        /// </summary>
        public void Show(BuildingData data,int seed,Vector3 position,float range,bool blocked,bool affordable)
        { if(data==null||data.Prefab==null){Hide();return;} if(data!=currentData||seed!=currentSeed||ghostInstance==null)Rebuild(data,seed); ghostRoot.transform.position=position;ghostRoot.SetActive(true); Color c=blocked?blockedColor:affordable?validColor:unaffordableColor; if(ghostMaterial)ghostMaterial.color=c; if(rangeRing){ if(blocked||range<=0.01f)rangeRing.Hide(); else rangeRing.Show(position,range,new Color(c.r,c.g,c.b,1)); } }
        public void Hide(){ if(ghostRoot)ghostRoot.SetActive(false); if(rangeRing)rangeRing.Hide(); }
        /// <summary>
        /// Hides the ghost first so only the ring remains.
        /// </summary>
        public void ShowRangeOnly(Vector3 position,float range,Color color){ Hide(); if(rangeRing) rangeRing.Show(position,range,color); }
        void Rebuild(BuildingData data,int seed)
        {
            currentData=data;currentSeed=seed;
            // The root stays inactive until Show positions it and reactivates it.
            if(ghostInstance) Destroy(ghostInstance); ghostRoot.SetActive(false);
            ghostInstance=Instantiate(data.Prefab,ghostRoot.transform);ghostInstance.transform.localPosition=Vector3.zero;ghostInstance.transform.localRotation=Quaternion.identity;
            // Seed 0 is generated as 1, while currentSeed keeps the raw value for the change check
            // in Show.
            var vb=ghostInstance.GetComponent<Fortress.Voxel.VoxelBuilding>(); if(vb)vb.Generate(seed==0?1:seed);
            StripGameplay(ghostInstance);ApplyGhostMaterial(ghostInstance);
        }
        /// <summary>
        /// Only VoxelMeshOwner stays enabled. Colliders and rigidbodies are removed immediately
        /// rather than at frame end, so the ghost has no physics presence.
        /// </summary>
        static void StripGameplay(GameObject instance){ foreach(var mb in instance.GetComponentsInChildren<MonoBehaviour>(true)) if(!(mb is Fortress.Voxel.VoxelMeshOwner)) mb.enabled=false; foreach(var col in instance.GetComponentsInChildren<Collider>(true))DestroyImmediate(col); foreach(var rb in instance.GetComponentsInChildren<Rigidbody>(true))DestroyImmediate(rb); }
        /// <summary>
        /// All renderers share one material, so Show tints the whole ghost with a single colour
        /// change. Shadows are turned off.
        /// </summary>
        void ApplyGhostMaterial(GameObject instance)
        { if(ghostMaterial==null) ghostMaterial=CreateGhostMaterial(); foreach(var r in instance.GetComponentsInChildren<Renderer>(true)){r.sharedMaterial=ghostMaterial;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;} }
        /// <summary>
        /// Falls back to Sprites/Default when the URP unlit shader is missing. It then sets alpha
        /// blending without depth writes, in the transparent queue.
        /// </summary>
        static Material CreateGhostMaterial()
        { var shader=Shader.Find("Universal Render Pipeline/Unlit"); var material=new Material(shader!=null?shader:Shader.Find("Sprites/Default")); material.SetFloat("_Surface",1);material.SetFloat("_Blend",0);material.SetFloat("_ZWrite",0);material.SetFloat("_SrcBlend",(float)UnityEngine.Rendering.BlendMode.SrcAlpha);material.SetFloat("_DstBlend",(float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");material.DisableKeyword("_ALPHATEST_ON");material.renderQueue=(int)UnityEngine.Rendering.RenderQueue.Transparent; return material; }
    }
}
