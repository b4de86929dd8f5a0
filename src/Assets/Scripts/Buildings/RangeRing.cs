/*
 * Draws a flat circle of a given radius just above the ground with a LineRenderer, and rebuilds
 * its points only when the radius changes.
 */
using UnityEngine;

namespace Fortress.Buildings
{
    /// <summary>Construction ground-circle used by tower placement preview.</summary>
    [RequireComponent(typeof(LineRenderer))]
    public class RangeRing : MonoBehaviour
    {
        /// <summary>
        /// With 72 segments there is one point every 5 degrees.
        /// </summary>
        [SerializeField] int segments = 72;
        [SerializeField] float width = 0.16f;
        [SerializeField] float groundOffset = 0.12f;
        LineRenderer line; float lastRadius=-1;
        /// <summary>
        /// Points are in local space so they follow the transform. TransformZ alignment keeps the
        /// ribbon facing the transform's Z axis rather than the camera.
        /// </summary>
        void Awake(){line=GetComponent<LineRenderer>();line.useWorldSpace=false;line.loop=true;line.widthMultiplier=width;line.alignment=LineAlignment.TransformZ;line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;line.receiveShadows=false;line.textureMode=LineTextureMode.Tile;Hide();}
        /// <summary>
        /// Rotating 90 degrees about X lays the local XY circle flat on the ground, lifted by
        /// groundOffset.
        /// </summary>
        public void Show(Vector3 center,float radius,Color color)
        { if(radius<=0.01f){Hide();return;} transform.position=center+Vector3.up*groundOffset; transform.rotation=Quaternion.Euler(90,0,0); if(!Mathf.Approximately(radius,lastRadius))Rebuild(radius); line.startColor=color;line.endColor=color;line.enabled=true; }
        public void Hide(){ if(line!=null)line.enabled=false; }
        void Rebuild(float radius){ lastRadius=radius;line.positionCount=segments;for(int i=0;i<segments;i++){float a=i/(float)segments*Mathf.PI*2;line.SetPosition(i,new Vector3(Mathf.Cos(a)*radius,Mathf.Sin(a)*radius,0));} }
    }
}
