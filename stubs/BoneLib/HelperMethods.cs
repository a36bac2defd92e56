// Stand-in for BoneLib's HelperMethods (BoneLib.HelperMethods): spawning a crate by its barcode,
// handed on to the Marrow asset warehouse stand-in's spawner.
using System;
using UnityEngine;

namespace BoneLib
{
    public static class HelperMethods
    {
        /// <summary>
        /// Spawns the crate with this barcode at the pose; spawnAction gets the spawned object when
        /// it is made. ignorePolicy and despawnAction are taken as BoneLib takes them; the stand-in
        /// warehouse has no spawn policy and no despawn hook, so they change nothing here.
        /// </summary>
        public static void SpawnCrate(string barcode, Vector3 position, Quaternion rotation, Vector3 scale,
            bool ignorePolicy = false, Action<GameObject> spawnAction = null, Action<GameObject> despawnAction = null)
        {
            Il2CppSLZ.Marrow.Pool.StandInSpawner.Spawn(barcode, position, rotation, scale, spawnAction);
        }
    }
}
