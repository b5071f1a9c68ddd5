/*
 * Runs once at game startup, passes this assembly to ModuleLoader, then destroys its own object.
 */
using System.Reflection;
using UnityEngine;
using KerbalOverEngineering.Options;

[KSPAddon(KSPAddon.Startup.Instantly, true)]
public sealed class KoeModuleBootstrap : MonoBehaviour
{
    public void Awake()
    {
        ModuleLoader.Start(Assembly.GetExecutingAssembly());
        // The bootstrap has no further work once the loader has started.
        UnityEngine.Object.Destroy(gameObject);
    }
}
