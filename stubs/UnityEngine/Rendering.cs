// Plain stand-in for the engine's rendering calls. Nothing is rendered: GL keeps the vertices of
// the last Begin/End of the frame, so what was drawn can be read.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Component
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPostRender;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }

        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader)
        {
            name = shader.name;
        }

        public void SetInt(int nameID, int value)
        {
        }

        public bool SetPass(int pass) => true;
    }

    public readonly record struct GLVertex(float X, float Y, Color Color);

    public static class GL
    {
        public const int TRIANGLES = 4;
        private static List<GLVertex> _drawing = new List<GLVertex>();
        private static Color _color;

        /// <summary>
        /// The vertices of the last Begin/End in this frame; empty when nothing was drawn.
        /// </summary>
        public static List<GLVertex> Vertices { get; internal set; } = new List<GLVertex>();

        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void LoadOrtho()
        {
        }

        public static void Begin(int mode) => _drawing = new List<GLVertex>();

        public static void End() => Vertices = _drawing;

        public static void Color(Color c) => _color = c;

        public static void Vertex3(float x, float y, float z) => _drawing.Add(new GLVertex(x, y, _color));
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10
    }

    public enum CullMode
    {
        Off = 0
    }

    public enum CompareFunction
    {
        Always = 8
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
