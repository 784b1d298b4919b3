// Stand-in for the SilverMotion 3D engine (SilverMotion.EnvironmentTypes): loads the placeholder scene,
// keeps the hierarchy, the camera and the transformations, steps the motions each frame and picks along
// segments. No rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SilverMotion.Motions;
using SilverMotion.Motions.Physics;

namespace SilverMotion.EnvironmentTypes
{
    public class Environment : Control
    {
        private Uri source;
        private readonly List<Motion> motions = new List<Motion>();
        private TimeSpan? lastFrame;

        public Environment()
        {
            CompositionTarget.Rendering += this.OnRendering;
        }

        /// <summary>
        /// The scene archive; it is read through the dispatcher, once the view's handlers are in place.
        /// </summary>
        public Uri Source
        {
            get { return source; }
            set { source = value; Deployment.Current.Dispatcher.BeginInvoke(this.Load); }
        }

        public event EventHandler<LoadCompletedEventArgs> FileLoadCompleted;
        public BranchCollection Hierarchy { get; } = new BranchCollection();
        public Camera Camera { get; } = new Camera();
        public ResourceCollection LoadedResources { get; } = new ResourceCollection();

        public void SetBackgroundImage(Texture texture)
        {
        }

        public void Update()
        {
        }

        public void StartMotion(Motion motion) => motions.Add(motion);

        /// <summary>
        /// The nearest pickable branch whose sphere the segment enters; a segment that starts inside a
        /// sphere does not hit it.
        /// </summary>
        public RenderBranch RayIntersection(Vector3 from, Vector3 to, ref PickInfo pickInfo)
        {
            Vector3 direction = to;
            direction.Subtract(from);
            float length = direction.Length, nearest = float.MaxValue;
            direction.Normalize();
            RenderBranch hit = null;
            foreach (RenderBranch branch in Hierarchy.Where(b => b.PickingGroup != PickingGroups.None))
            {
                Vector3 offset = from;
                offset.Subtract(branch.TransformationReference.Position);
                float radius = branch.radius * branch.TransformationReference.scale;
                float along = offset.X * direction.X + offset.Y * direction.Y + offset.Z * direction.Z;
                float outside = offset.X * offset.X + offset.Y * offset.Y + offset.Z * offset.Z - radius * radius;
                float distance = -along - (float)Math.Sqrt(along * along - outside);
                if (outside > 0 && distance >= 0 && distance <= length && distance < nearest)
                {
                    nearest = distance;
                    hit = branch;
                }
            }
            if (hit != null) pickInfo = new PickInfo { PickedBranch = hit };
            return hit;
        }

        // The scene is the file of Source's name in the program's folder: nothing goes to the network.
        private void Load()
        {
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(AppContext.BaseDirectory, Path.GetFileName(source.OriginalString))))
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    if (!entry.Name.EndsWith(".txt"))
                    {
                        LoadedResources.Add(new Texture { Name = source.OriginalString + "/" + entry.FullName });
                        continue;
                    }
                    using (var reader = new StreamReader(entry.Open()))
                        for (string line; (line = reader.ReadLine()) != null;)
                        {
                            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            float[] values = words.Skip(1).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                            if (words[0] == "Camera")
                            {
                                Camera.Position = new Vector3(values[0], values[1], values[2]);
                                Camera.Target = new Vector3(values[3], values[4], values[5]);
                            }
                            else Hierarchy.Add(new RenderBranch { Name = words[0], radius = values[0] });
                        }
                }
            FileLoadCompleted?.Invoke(this, new LoadCompletedEventArgs());
        }

        // Each motion steps with the seconds since the last frame; one whose step returns false is dropped.
        private void OnRendering(object sender, EventArgs e)
        {
            TimeSpan now = ((RenderingEventArgs)e).RenderingTime;
            float seconds = (float)(now - (lastFrame ?? now)).TotalSeconds;
            lastFrame = now;
            foreach (Motion motion in motions.ToArray())
                if (!motion.Step(seconds)) motions.Remove(motion);
        }
    }

    public class LoadCompletedEventArgs : EventArgs
    {
    }

    public class BranchCollection : List<RenderBranch>
    {
        public RenderBranch Find(string name) => Find(branch => branch.Name == name);
    }

    public class ResourceCollection : List<Texture>
    {
        public Texture FindTexture(string key, bool ignoreCase) =>
            Find(texture => string.Equals(texture.Name, key, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
    }

    public class Texture
    {
        public string Name { get; set; }
    }

    public class Camera
    {
        public Vector3 Position { get; set; }
        public Vector3 Target { get; set; }
    }

    public enum PickingGroups
    {
        None,
        Default
    }

    public class Material
    {
        public Color AmbientColor { get; set; }
    }

    public class RenderBranch
    {
        internal float radius;

        public string Name { get; set; }
        public Transformation TransformationReference { get; private set; } = new Transformation();
        public Material MaterialReference { get; private set; } = new Material();
        public PickingGroups PickingGroup { get; set; } = PickingGroups.Default;

        /// <summary>
        /// The branch below the root that holds this one; the placeholder scene has no mesh parts, so a
        /// branch is its own.
        /// </summary>
        public RenderBranch ArchiParent => this;

        public RenderBranch Clone() => new RenderBranch
        {
            Name = Name,
            radius = radius,
            PickingGroup = PickingGroup,
            TransformationReference = TransformationReference.Clone(),
            MaterialReference = new Material { AmbientColor = MaterialReference.AmbientColor }
        };

        public void ResetTransformations() => TransformationReference.Reset();
    }

    /// <summary>
    /// Position, rotation (a row-major 3x3 matrix) and uniform scale of a branch at the root.
    /// </summary>
    public class Transformation
    {
        private Vector3 position;
        // Rotations replace the array rather than change it, so the identity can be shared.
        private static readonly float[] identity = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        private float[] rotation = identity;
        internal float scale = 1.0f;

        public Vector3 LocalPosition
        {
            get { return position; }
            set { position = value; }
        }

        public Vector3 Position => position;

        public void Reset()
        {
            position = new Vector3();
            rotation = identity;
            scale = 1.0f;
        }

        public void TranslateLocal(float x, float y, float z)
        {
            float[] m = rotation;
            TranslateGlobal(m[0] * x + m[1] * y + m[2] * z, m[3] * x + m[4] * y + m[5] * z, m[6] * x + m[7] * y + m[8] * z);
        }

        public void TranslateLocal(Vector3 v) => TranslateLocal(v.X, v.Y, v.Z);

        public void TranslateGlobal(float x, float y, float z) => position.Add(new Vector3(x, y, z));

        public void RotateLocalX(float angle) => RotateLocalAxis(angle, new Vector3(1, 0, 0));
        public void RotateLocalY(float angle) => RotateLocalAxis(angle, new Vector3(0, 1, 0));
        public void RotateLocalZ(float angle) => RotateLocalAxis(angle, new Vector3(0, 0, 1));

        /// <summary>
        /// Turns about an axis of the branch's own frame, by Rodrigues' formula.
        /// </summary>
        public void RotateLocalAxis(float angle, Vector3 axis)
        {
            axis.Normalize();
            float c = (float)Math.Cos(angle), s = (float)Math.Sin(angle), t = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            float[] turn = { t * x * x + c, t * x * y - s * z, t * x * z + s * y,
                             t * x * y + s * z, t * y * y + c, t * y * z - s * x,
                             t * x * z - s * y, t * y * z + s * x, t * z * z + c };
            var product = new float[9];
            for (int i = 0; i < 9; ++i)
                for (int k = 0; k < 3; ++k)
                    product[i] += rotation[i / 3 * 3 + k] * turn[k * 3 + i % 3];
            rotation = product;
        }

        public void ScaleLocal(float factor) => scale *= factor;

        internal Transformation Clone() => new Transformation { position = position, rotation = rotation, scale = scale };
    }

    /// <summary>
    /// A mutable struct: copies are changed in place.
    /// </summary>
    public struct Vector3
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Setting it scales the vector to that length; a zero vector stays zero.
        /// </summary>
        public float Length
        {
            get { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
            set
            {
                float length = Length;
                if (length == 0.0f) return;
                X *= value / length;
                Y *= value / length;
                Z *= value / length;
            }
        }

        public void Add(Vector3 v)
        {
            X += v.X;
            Y += v.Y;
            Z += v.Z;
        }

        public void Subtract(Vector3 v) => Add(new Vector3(-v.X, -v.Y, -v.Z));

        public void Normalize() => Length = 1.0f;

        public void Lerp(Vector3 to, float amount) => Add(new Vector3((to.X - X) * amount, (to.Y - Y) * amount, (to.Z - Z) * amount));

        public float Distance(Vector3 v)
        {
            Vector3 difference = this;
            difference.Subtract(v);
            return difference.Length;
        }

        /// <summary>
        /// Azimuth about Y from +X, elevation from the XZ plane and radius, in X, Y and Z.
        /// </summary>
        public Vector3 GetSphericalCoords() =>
            new Vector3((float)Math.Atan2(Z, X), (float)Math.Atan2(Y, Math.Sqrt(X * X + Z * Z)), Length);
    }
}
