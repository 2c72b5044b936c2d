using UnityEngine;

namespace CocoaBoss
{
    /// <summary>Marker on a GameObject whose MeshFilter.sharedMesh is a Mesh owned (and destroyed) by that same GameObject.</summary>
    public class OwnedMesh : MonoBehaviour
    {
        public Mesh mesh;
        public int ownerId;

        private void OnDestroy()
        {
            // Only free the mesh while the owning GameObject is still recorded as its owner.
            if (mesh && gameObject.GetInstanceID() == ownerId) Destroy(mesh);
        }

        /// <summary>Clears ownership in the hierarchy so destroying it leaves the meshes alive.</summary>
        public static void Release(GameObject root)
        {
            if (!root) return;
            // Inactive children are included, so hidden parts are released too.
            foreach (var o in root.GetComponentsInChildren<OwnedMesh>(true)) o.ownerId = 0;
        }
    }
}
