// Stand-in for Unity's rendering types (cameras, lights, renderers, meshes, materials), written
// from how PlanetFocus calls them. Not Unity's code and no renderer: these hold the values set on
// them and draw nothing; the host creates no light or mesh, so the mod takes its fallbacks.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox, SolidColor, Depth, Nothing }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum RenderTextureFormat { ARGB32 }

    public class Camera : Behaviour
    {
        public bool orthographic;
        public float orthographicSize;
        public float nearClipPlane;
        public float farClipPlane;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask;
        public RenderTexture targetTexture;

        /// <summary>
        /// Draws nothing, so targetTexture keeps whatever it held; Unity renders the camera's view
        /// into it.
        /// </summary>
        public void Render() { }
    }

    public class Light : Behaviour
    {
        public LightType type;
        public LightShadows shadows;
        public float intensity = 1f;
        public float range = 10f;
        public int cullingMask = -1;
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create() { return true; }
        public void Release() { }
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;

        /// <summary>
        /// Every property is reported absent and the getters return fixed values, whatever the
        /// material, unlike Unity.
        /// </summary>
        public bool HasProperty(string propertyName) { return false; }
        public Color GetColor(string propertyName) { return Color.black; }
        public float GetFloat(string propertyName) { return 0f; }
        public Vector4 GetVector(string propertyName) { return new Vector4(); }
    }

    public class MaterialPropertyBlock
    {
        public bool isEmpty { get { return true; } }
    }

    public struct Bounds
    {
        public Vector3 extents;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Material[] sharedMaterials = new Material[0];

        public void GetPropertyBlock(MaterialPropertyBlock properties) { }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { }
    }

    public class MeshRenderer : Renderer
    {
    }
}
