using Newtonsoft.Json;
using CalvaVo.DllImports;
using CalvaVo.Utilities;
using System.Numerics;

namespace CalvaVo.Components
{
    /// <summary>
    /// Only members marked JsonProperty are serialized, so Quat and the per-axis setters are
    /// rebuilt from Position, Rotation, Scale and TransformM on load.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Transform : Component
    {
        // Private fields
        private Vector3 _position;
        /// <summary>
        /// Kept in step with _rotation: Quat derives the Euler angles from it, and the
        /// RotX/RotY/RotZ setters rebuild it from the Euler angles.
        /// </summary>
        private Quaternion _quaternion = Quaternion.Identity; // Underlying quaternion value
        private Vector3 _rotation;
        /// <summary>
        /// Starts at unit scale so that a fresh transform composes to a matrix with no scaling.
        /// </summary>
        private Vector3 _scale = new Vector3(1f, 1f, 1f);
        private Matrix4x4 _transform = Matrix4x4.Identity;
        /// <summary>
        /// Set while TransformM pushes its parts back, so the whole-vector setters do not recompose
        /// the matrix being set.
        /// </summary>
        private bool _fromMatrix;

        public Transform(SceneEntity owner) : base(owner)
        {
        }
        [JsonProperty]
        public Vector3 Position
        {
            get => _position;
            set
            {
                if (_position != value)
                {
                    _position = value;
                    if (!_fromMatrix)
                        _transform = ComposeTransform(_position, _quaternion, _scale);

                    OnPropertyChanged(nameof(PosX));
                    OnPropertyChanged(nameof(PosY));
                    OnPropertyChanged(nameof(PosZ));
                    OnPropertyChanged(nameof(Position));
                }
            }
        }

        public Quaternion Quat
        {
            get => _quaternion;
            set
            {
                if (_quaternion != value)
                {
                    _quaternion = value;
                    // Goes through the Rotation setter so the RotX/RotY/RotZ change notifications
                    // fire too.
                    Rotation = ToEulerAngles(_quaternion);
            
                    OnPropertyChanged(nameof(Quat));
                }
            }
        }

        [JsonProperty]
        public Vector3 Rotation
        {
            get => _rotation;
            set
            {
                if (_rotation != value)
                {
                    _rotation = value;
                    if (!_fromMatrix)
                    {
                        _quaternion = ToQuaternion(_rotation);
                        _transform = ComposeTransform(_position, _quaternion, _scale);
                    }

                    OnPropertyChanged(nameof(RotX));
                    OnPropertyChanged(nameof(RotY));
                    OnPropertyChanged(nameof(RotZ));
                    OnPropertyChanged(nameof(Rotation));
                }
            }
        }

        [JsonProperty]
        public Vector3 Scale
        {
            get => _scale;
            set
            {
                if (_scale != value)
                {
                    _scale = value;
                    if (!_fromMatrix)
                        _transform = ComposeTransform(_position, _quaternion, _scale);
                    OnPropertyChanged(nameof(ScaleX));
                    OnPropertyChanged(nameof(ScaleY));
                    OnPropertyChanged(nameof(ScaleZ));
                    OnPropertyChanged(nameof(Scale));
                }
            }
        }

        [JsonProperty]
        public Matrix4x4 TransformM
        {
            get => _transform;

            set
            {
                if (_transform != value)
                {
                    _transform = value;
                    // Setting the matrix pushes its parts back into Position, Quat and Scale, and
                    // each of those only notifies when its value actually changes.
                    DecomposeTransform(_transform, out Vector3 position, out Quaternion rotation, out Vector3 scale);
                    _fromMatrix = true;
                    Position = position;
                    // Rotation is set through Quat, so the Euler angles are rederived and
                    // normalized into the 0 to 360 range.
                    Quat = rotation;
                    Scale = scale;
                    _fromMatrix = false;
                }
            }
        }

        public float? PosX
        {
            get
            {
                return _position.X;
            }
            set
            {
                // A null value is ignored, so the field keeps its current value and nothing is
                // raised.
                if (!_position.X.IsTheSameAs(value) && value != null)
                {
                    // Writes the field directly instead of going through Position, then rebuilds
                    // the matrix so TransformM always matches the edited axis.
                    _position = new Vector3((float)value, _position.Y, _position.Z);
                    OnPropertyChanged(nameof(PosX));
                    // Recomposes the field only, so no decomposition nudges the other components.
                    _transform = ComposeTransform(_position, _quaternion, _scale);
                }
            }
        }

        public float? PosY
        {
            get
            {
                return _position.Y;
            }
            set
            {
                if (!_position.Y.IsTheSameAs(value) && value != null)
                {
                    _position = new Vector3(_position.X, (float)value, _position.Z);
                    OnPropertyChanged(nameof(PosY));
                    _transform = ComposeTransform(_position, _quaternion, _scale);
                }
            }
        }

        public float? PosZ
        {
            get
            {
                return _position.Z;
            }
            set
            {
                if (!_position.Z.IsTheSameAs(value) && value != null)
                {
                    _position = new Vector3(_position.X, _position.Y, (float)value);
                    OnPropertyChanged(nameof(PosZ));
                    _transform = ComposeTransform(_position, _quaternion, _scale);
                }
            }
        }

        public float? RotX
        {
            get
            {
                return _rotation.X;
            }
            set
            {
                if (!_rotation.X.IsTheSameAs(value) && value != null)
                {
                    _rotation = new Vector3((float)value, _rotation.Y, _rotation.Z);
                    // The quaternion is rebuilt from all three Euler angles, and only after that
                    // is the matrix recomposed, since ComposeTransform reads the quaternion.
                    _quaternion = ToQuaternion(_rotation);
                    OnPropertyChanged(nameof(RotX));
                    _transform = ComposeTransform(_position, _quaternion, _scale);
                }
            }
        }

        public float? RotY
        {
            get
            {
                return _rotation.Y;
            }
            set
            {
                if (!_rotation.Y.IsTheSameAs(value) && value != null)
                {
                    _rotation = new Vector3(_rotation.X, (float)value, _rotation.Z);
                    _quaternion = ToQuaternion(_rotation);
                    OnPropertyChanged(nameof(RotY));
                    _transform = ComposeTransform(_position, _quaternion, _scale);
                }
            }
        }

        public float? RotZ
        {
            get
            {
                return _rotation.Z;
            }
            set
            {
                if (!_rotation.Z.IsTheSameAs(value) && value != null)
                {
                    _rotation = new Vector3(_rotation.X, _rotation.Y, (float)value);
                    _quaternion = ToQuaternion(_rotation);
                    OnPropertyChanged(nameof(RotZ));
                    _transform = ComposeTransform(_position, _quaternion, _scale);
                }
            }
        }

        public float? ScaleX
        {
            get
            {
                return _scale.X;
            }
            set
            {
                if (!_scale.X.IsTheSameAs(value) && value != null)
                {
                    _scale = new Vector3((float)value, _scale.Y, _scale.Z);
                    OnPropertyChanged(nameof(ScaleX));
                    _transform = ComposeTransform(_position, _quaternion, _scale);
                }
            }
        }

        public float? ScaleY
        {
            get
            {
                return _scale.Y;
            }
            set
            {
                if (!_scale.Y.IsTheSameAs(value) && value != null)
                {
                    _scale = new Vector3(_scale.X, (float)value, _scale.Z);
                    OnPropertyChanged(nameof(ScaleY));
                    _transform = ComposeTransform(_position, _quaternion, _scale);
                }
            }
        }

        public float? ScaleZ
        {
            get
            {
                return _scale.Z;
            }
            set
            {
                if (!_scale.Z.IsTheSameAs(value) && value != null)
                {
                    _scale = new Vector3(_scale.X, _scale.Y, (float)value);
                    OnPropertyChanged(nameof(ScaleZ));
                    _transform = ComposeTransform(_position, _quaternion, _scale);
                }
            }
        }

        // Convert a double[] (row-major order) to System.Numerics.Matrix4x4
        public static Matrix4x4 ConvertToMatrix4x4(double[] matrix)
        {
            // Any length other than 16 is rejected before indexing, so a short array cannot cause
            // an out-of-range read.
            if (matrix.Length != 16)
            {
                throw new ArgumentException("Matrix must have 16 elements (4x4).");
            }

            // The source array is row-major and is transposed into the matrix, so matrix[3],
            // matrix[7] and matrix[11] become M41, M42 and M43, the translation row read by
            // DecomposeTransform.
            return new Matrix4x4(
                (float)matrix[0], (float)matrix[4], (float)matrix[8], (float)matrix[12],
                (float)matrix[1], (float)matrix[5], (float)matrix[9], (float)matrix[13],
                (float)matrix[2], (float)matrix[6], (float)matrix[10], (float)matrix[14],
                (float)matrix[3], (float)matrix[7], (float)matrix[11], (float)matrix[15]
            );
        }

        // Convert a System.Numerics.Matrix4x4 to double[]
        public static double[] ConvertToDoubleArray(Matrix4x4 matrix)
        {
            // Inverse of ConvertToMatrix4x4, so converting one way and then back returns the same
            // 16 values up to float precision.
            return
            [
                matrix.M11, matrix.M21, matrix.M31, matrix.M41,
                matrix.M12, matrix.M22, matrix.M32, matrix.M42,
                matrix.M13, matrix.M23, matrix.M33, matrix.M43,
                matrix.M14, matrix.M24, matrix.M34, matrix.M44
            ];
        }

        /// <summary>
        /// Assumes a matrix with no shear; a zero scale on any axis makes that row divide by zero
        /// and gives NaN rotation values.
        /// </summary>
        public static void DecomposeTransform(Matrix4x4 matrix, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            // Extract position from the last row
            position = new Vector3(matrix.M41, matrix.M42, matrix.M43);

            // Extract scale from the length of the first three rows
            float scaleX = (float)Math.Sqrt(matrix.M11 * matrix.M11 + matrix.M12 * matrix.M12 + matrix.M13 * matrix.M13);
            // Each scale factor is the length of one row. For example, a row of (0, 2, 0) gives
            // scaleY = 2.
            float scaleY = (float)Math.Sqrt(matrix.M21 * matrix.M21 + matrix.M22 * matrix.M22 + matrix.M23 * matrix.M23);
            float scaleZ = (float)Math.Sqrt(matrix.M31 * matrix.M31 + matrix.M32 * matrix.M32 + matrix.M33 * matrix.M33);
            scale = new Vector3(scaleX, scaleY, scaleZ);

            // Remove scale from the matrix by dividing by the scale factors
            Matrix4x4 normalizedMatrix = new Matrix4x4(
                matrix.M11 / scaleX, matrix.M12 / scaleX, matrix.M13 / scaleX, 0,
                matrix.M21 / scaleY, matrix.M22 / scaleY, matrix.M23 / scaleY, 0,
                matrix.M31 / scaleZ, matrix.M32 / scaleZ, matrix.M33 / scaleZ, 0,
                0, 0, 0, 1
            );

            // Extract rotation as a quaternion from the normalized matrix
            rotation = Quaternion.CreateFromRotationMatrix(normalizedMatrix);
        }

        /// <summary>
        /// With row vectors, S * R * T applies scale, then rotation, then translation, which is the
        /// order DecomposeTransform undoes.
        /// </summary>
        public static Matrix4x4 ComposeTransform(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            // Create a rotation matrix from the quaternion
            Matrix4x4 rotationMatrix = Matrix4x4.CreateFromQuaternion(rotation);

            // Create a scale matrix from the scale vector
            Matrix4x4 scaleMatrix = Matrix4x4.CreateScale(scale);

            // Create a translation matrix from the position vector
            Matrix4x4 translationMatrix = Matrix4x4.CreateTranslation(position);

            // Combine the matrices in the order: S * R * T (row vector convention)
            return scaleMatrix * rotationMatrix * translationMatrix;
        }

        /// <summary>
        /// 180 / pi, so for example 0.5 rad * 57.2957795 gives about 28.65 degrees.
        /// </summary>
        private static float RadToDegrees = 57.2957795f;
        public static float DegreesToRad = (float)Math.PI / 180f;
        /// <summary>
        /// Converts a quaternion to Euler angles (in degrees).
        /// </summary>
        /// <param name="q">The quaternion to convert.</param>
        /// <returns>A Vector3 containing angles in degrees, each in the range 0 to 360.</returns>
        public static Vector3 ToEulerAngles(Quaternion q)
        {
            float sqw = q.W * q.W;
            float sqx = q.X * q.X;
            float sqy = q.Y * q.Y;
            float sqz = q.Z * q.Z;
            // For a normalized quaternion this sum is 1. Otherwise, scaling the thresholds by it
            // keeps the gimbal-lock test independent of length.
            float unit = sqx + sqy + sqz + sqw; // If normalized is one, otherwise is correction factor
            // Compared against 0.4995 * unit, which is just under the 0.5 reached at exactly +/-90
            // degrees of pitch.
            float test = q.X * q.W - q.Y * q.Z;

            Vector3 euler = new Vector3(); // Result in radians

            // Check for gimbal lock cases.
            // This occurs when the pitch (rotation around X) is close to +/- 90 degrees.
            if (test > 0.4995f * unit) // Singularity at North Pole (pitch ~ +90 deg)
            {
                // Gimbal lock: Yaw (Y) and Roll (Z) are coupled.
                // Set Roll (Z) to 0 and calculate Yaw (Y).
                euler.Y = (float)(2.0 * Math.Atan2(q.Y, q.X)); // Yaw calculated directly
                // In both pole cases roll is fixed at 0, so all of the coupled rotation is
                // reported as yaw.
                euler.X = (float)(Math.PI / 2.0);             // Pitch is 90 degrees
                euler.Z = 0;                                  // Roll is set to 0
            }
            else if (test < -0.4995f * unit) // Singularity at South Pole (pitch ~ -90 deg)
            {
                // Gimbal lock: Yaw (Y) and Roll (Z) are coupled.
                // Set Roll (Z) to 0 and calculate Yaw (Y).
                euler.Y = (float)(-2.0 * Math.Atan2(q.Y, q.X)); // Yaw calculated directly
                euler.X = (float)(-Math.PI / 2.0);            // Pitch is -90 degrees
                euler.Z = 0;                                  // Roll is set to 0
            }
            else
            {
                // Normal case: compute the angles from a reordered quaternion
                Quaternion newQ = new Quaternion(q.W, q.Z, q.X, q.Y);

                // The reordered quaternion (W, Z, X, Y) maps the standard formulas onto this axis
                // layout.
                euler.Y = (float)Math.Atan2(2 * newQ.X * newQ.W + 2 * newQ.Y * newQ.Z, 1 - 2 * (newQ.Z * newQ.Z + newQ.W * newQ.W));
                // Math.Asin returns NaN for an argument just past +/-1, and this branch is only
                // reached when test is inside the pole thresholds.
                euler.X = (float)Math.Asin(2 * (newQ.X * newQ.Z - newQ.W * newQ.Y));
                euler.Z = (float)Math.Atan2(2 * newQ.X * newQ.Y + 2 * newQ.Z * newQ.W, 1 - 2 * (newQ.Y * newQ.Y + newQ.Z * newQ.Z));
            }
            // Convert radians to degrees and return
            return NormalizeAngles(euler * RadToDegrees);
        }

        public static Vector3 NormalizeAngles(Vector3 angles)
        {
            angles.X = NormalizeAngle(angles.X);
            angles.Y = NormalizeAngle(angles.Y);
            angles.Z = NormalizeAngle(angles.Z);
            return angles;
        }

        /// <summary>
        /// Loops instead of using modulo. Exactly 360 is kept as 360, while -90 becomes 270.
        /// </summary>
        public static float NormalizeAngle(float angle)
        {
            while (angle > 360f)
                angle -= 360f;
            while (angle < 0f)
                angle += 360f;
            return angle;
        }

        /// <summary>
        /// Converts Euler angles (in degrees) to a quaternion.
        /// </summary>
        public static Quaternion ToQuaternion(Vector3 angles)
        {

            // Convert degrees to radians
            Vector3 eulerRad = angles * DegreesToRad;

            // The X, Y and Z angles take the places of roll, pitch and yaw in the usual formula.
            float halfX = eulerRad.X * 0.5f;
            float cx = (float)Math.Cos(halfX);
            float sx = (float)Math.Sin(halfX);

            float halfY = eulerRad.Y * 0.5f;
            float cy = (float)Math.Cos(halfY);
            float sy = (float)Math.Sin(halfY);

            float halfZ = eulerRad.Z * 0.5f;
            float cz = (float)Math.Cos(halfZ);
            float sz = (float)Math.Sin(halfZ);
            
            // The components are set individually, and for finite input angles the result has unit
            // length.
            return new Quaternion
            {
                W = (cx * cy * cz) + (sx * sy * sz),
                X = (sx * cy * cz) + (cx * sy * sz),
                Y = (cx * sy * cz) - (sx * cy * sz),
                Z = (cx * cy * sz) - (sx * sy * cz)
            };
        }
    }

}
