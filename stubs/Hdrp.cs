// Stand-in for Unity's HD render pipeline volumes (UnityEngine.Rendering: VolumeManager and its
// stack; UnityEngine.Rendering.HighDefinition: Fog, LocalVolumetricFog), which can't be had here.
// Data only: the host sets the global fog and places fog volumes.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class VolumeParameter<T>
    {
        public T value;
        public VolumeParameter(T value) { this.value = value; }
    }

    public class BoolParameter : VolumeParameter<bool> { public BoolParameter(bool value) : base(value) { } }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float value) : base(value) { } }

    public class VolumeComponent { }

    public class VolumeStack
    {
        readonly Dictionary<Type, VolumeComponent> components = new Dictionary<Type, VolumeComponent>();

        /// <summary>Every stack holds one of each component type, made with its defaults on first use.</summary>
        public T GetComponent<T>() where T : VolumeComponent, new()
        {
            if (!components.TryGetValue(typeof(T), out var c)) components[typeof(T)] = c = new T();
            return (T)c;
        }
    }

    public class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public VolumeStack stack { get; } = new VolumeStack();
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class Fog : VolumeComponent
    {
        public BoolParameter enabled = new BoolParameter(false);
        public FloatParameter meanFreePath = new FloatParameter(400f);
    }

    public struct LocalVolumetricFogArtistParameters
    {
        public float meanFreePath;
        public Vector3 size;
    }

    public class LocalVolumetricFog : MonoBehaviour
    {
        public LocalVolumetricFogArtistParameters parameters;
    }
}
