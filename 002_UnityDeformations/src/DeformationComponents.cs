using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Debug = UnityEngine.Debug;




namespace Unity.Deformations
{
    /// <summary>
    /// A component buffer member holding a single blend shape weight value.
    /// </summary>
    /// <remarks>
    /// Note that the float must be the first member of the struct (it serves both as a buffer element
    /// and a single value component). Does not implement <see cref="IEnableableComponent"/>.
    /// </remarks>
    public struct BlendShapeWeight : IBufferElementData
    {
        /// <summary>
        /// The weight value.
        /// </summary>
        /// <remarks>
        /// Although blend shapes are not limited to the range [0.0f..1.0f], the values used to blend
        /// the deformation must be normalized.
        /// </remarks>
        public float Value;
    }

    /// <summary>
    /// A component buffer member holding a skin matrix.
    /// </summary>
    /// <remarks>
    /// Note that the float3x4 must be the first member of the struct (it serves both as a buffer element
    /// and a single value component).
    /// </remarks>
    public struct SkinMatrix : IBufferElementData
    {
        /// <summary>
        /// The matrix value.
        /// </summary>
        public float3x4 Value;
    }

}
