// A plain stand-in of the Unity engine: only the members that TcpServer.cs and the example call.
// The renderer is not rebuilt. Camera.Render() fills its target with one colour made from the
// camera's pose, so that a client can tell which pose each image was rendered at.
using System;
using System.Collections.Generic;

namespace UnityEngine {
    public class SerializeField : Attribute {
    }

    public class RequireComponent : Attribute {
        public RequireComponent(Type type) {
        }
    }

    public struct Vector3 {
        public float x, y, z;

        public Vector3(float x, float y, float z) {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion {
        // Only the three angles are kept.
        public Vector3 eulerAngles;

        public static Quaternion Euler(float x, float y, float z) {
            return new Quaternion { eulerAngles = new Vector3(x, y, z) };
        }
    }

    public struct Rect {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Transform {
        public Vector3 position;
        public Quaternion rotation;
    }

    public class GameObject {
        public Transform transform = new Transform();
        private List<Component> components = new List<Component>();

        /// <summary>
        /// The name is ignored in this stub, unlike Unity, which gives the object that name.
        /// </summary>
        public GameObject(string name) {
        }

        /// <summary>
        /// Unlike Unity, this stub does not also add the components that a RequireComponent
        /// attribute names.
        /// </summary>
        public T AddComponent<T>() where T : Component, new() {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component {
            return (T)components.Find(c => c is T);
        }
    }

    public class Component {
        public GameObject gameObject;

        public Transform transform {
            get { return gameObject.transform; }
        }

        public T GetComponent<T>() where T : Component {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component {
    }

    public class Camera : Component {
        public RenderTexture targetTexture;

        public void Render() {
            byte[] pixels = targetTexture.pixels;
            for (int i = 0; i < pixels.Length; i = i + 3) {
                pixels[i] = (byte)transform.position.x;
                pixels[i+1] = (byte)transform.position.z;
                pixels[i+2] = (byte)transform.rotation.eulerAngles.y;
            }
        }
    }

    public class RenderTexture {
        public static RenderTexture active;
        public int width, height;
        // RGB24, row by row.
        internal byte[] pixels;

        public RenderTexture(int width, int height, int depth) {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 3];
        }
    }

    public enum TextureFormat {
        RGB24
    }

    public class Texture2D {
        private int width, height;
        private byte[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) {
            this.width = width;
            this.height = height;
            pixels = new byte[width * height * 3];
        }

        /// <summary>
        /// Copies the rect of RenderTexture.active to (destX, destY). Pixels outside either texture
        /// are left out.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) {
            RenderTexture active = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++) {
                for (int x = 0; x < (int)source.width; x++) {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx < active.width && sy < active.height && destX + x < width && destY + y < height) {
                        Array.Copy(active.pixels, (sy * active.width + sx) * 3, pixels, ((destY + y) * width + destX + x) * 3, 3);
                    }
                }
            }
        }

        public byte[] GetRawTextureData() {
            return (byte[])pixels.Clone();
        }
    }

    public static class Debug {
        public static void Log(object message) {
            Console.WriteLine(message);
        }
    }

    public static class Screen {
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which changes the screen resolution.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) {
        }
    }

    public static class Application {
        public static string dataPath {
            // Gives the current directory in this stub, unlike Unity, which gives the project's
            // Assets folder or the player's data folder.
            get { return Environment.CurrentDirectory; }
        }
    }
}
