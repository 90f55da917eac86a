/*
 * MonoBehaviour that logs one diagnostic line for every ParticleSystem and ParticleSystemRenderer
 * under its GameObject, inactive ones included, first at OnEnable and Start and again one second
 * after Start. Each line holds the object's full path, world position and scale, then per-system
 * playback, emission and size settings and per-renderer material details.
 */
using System.Text;
using UnityEngine;

namespace ZenveRen
{
    internal sealed class GrimvarnCloudProbe : MonoBehaviour
    {
        /// <summary>
        /// GetParticles fills at most this many entries, so the reported count caps at 128 even
        /// when more particles are alive.
        /// </summary>
        private readonly ParticleSystem.Particle[] _particleBuffer = new ParticleSystem.Particle[128];

        private void OnEnable()
        {
            Report("OnEnable");
        }

        private void Start()
        {
            Report("Start");
            // The delayed report shows the state after the systems have had a second to emit and
            // render.
            Invoke(nameof(ReportRenderedState), 1.0f);
        }

        private void Report(string phase)
        {
            ParticleSystem[] systems = GetComponentsInChildren<ParticleSystem>(true);
            ParticleSystemRenderer[] renderers =
                GetComponentsInChildren<ParticleSystemRenderer>(true);
            StringBuilder summary = new StringBuilder();
            foreach (ParticleSystem particles in systems)
            {
                ParticleSystem.MainModule main = particles.main;
                ParticleSystem.ShapeModule shape = particles.shape;
                ParticleSystem.EmissionModule emission = particles.emission;
                int liveParticles = particles.GetParticles(_particleBuffer);
                // Lifetime, size, rate and start alpha are read from the constant fields only, so
                // curve or random-between settings are not reflected in these values.
                summary
                    .Append(particles.name)
                    .Append("[playing=").Append(particles.isPlaying)
                    .Append(",emitting=").Append(particles.isEmitting)
                    .Append(",loop=").Append(main.loop)
                    .Append(",count=").Append(liveParticles)
                    .Append(",sim=").Append(main.simulationSpace)
                    .Append(",scaling=").Append(main.scalingMode)
                    .Append(",shape=").Append(shape.shapeType)
                    .Append(",max=").Append(main.maxParticles)
                    .Append(",life=").Append(main.startLifetime.constant)
                    .Append('x').Append(main.startLifetimeMultiplier)
                    .Append(",size=").Append(main.startSize.constant)
                    .Append('x').Append(main.startSizeMultiplier)
                    .Append(",startAlpha=").Append(main.startColor.color.a)
                    .Append(",rate=").Append(emission.rateOverTime.constant)
                    .Append('x').Append(emission.rateOverTimeMultiplier)
                    .Append(",customSpace=")
                    .Append(main.customSimulationSpace == null
                        ? "<none>" : GetPath(main.customSimulationSpace))
                    .Append("]; ");
            }
            foreach (ParticleSystemRenderer renderer in renderers)
            {
                summary
                    .Append("renderer[").Append(renderer.enabled)
                    .Append(",mode=").Append(renderer.renderMode)
                    .Append(",bounds=").Append(renderer.bounds)
                    .Append(",material=")
                    .Append(renderer.sharedMaterial == null ? "<null>"
                        : renderer.sharedMaterial.name + ",shader=" +
                          (renderer.sharedMaterial.shader == null
                              ? "<null>" : renderer.sharedMaterial.shader.name) + ",texture=" +
                          (renderer.sharedMaterial.mainTexture == null
                              ? "<null>" : renderer.sharedMaterial.mainTexture.name))
                    .Append("]; ");
            }
            Debug.Log("[ZenveRen] Knucklechains particle probe " +
                phase + ": path=" + GetPath(transform) +
                ", active=" + gameObject.activeInHierarchy +
                ", world=" + transform.position +
                ", scale=" + transform.lossyScale +
                ", systems=" + systems.Length +
                ", " + summary);
        }

        private void ReportRenderedState()
        {
            // Unity's overloaded null check is false once the component or its object has been
            // destroyed, so no report is made then.
            if (this != null && gameObject != null)
            {
                Report("Delayed");
            }
        }

        /// <summary>
        /// Builds the slash-separated path from the topmost ancestor down to current, such as
        /// "Root/attach/Burny vfx".
        /// </summary>
        private static string GetPath(Transform current)
        {
            StringBuilder path = new StringBuilder(current.name);
            while (current.parent != null)
            {
                current = current.parent;
                path.Insert(0, current.name + "/");
            }
            return path.ToString();
        }
    }
}
