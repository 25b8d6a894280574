/*
 * Keeps a set of route chunk models keyed by their Id and turns them into scene objects on demand.
 * Each Update pass first records whether the camera offset moved. It then instantiates any chunk
 * that has no instance yet from its file and, when needed, moves the chunk by the negative camera
 * offset and switches it on or off by its distance along the route. Instantiated chunks are
 * parented under the given root, put on the AR environment layer, given a collider and a shader
 * picked by the textured-view flag, and registered with RouteTransformerManager. Textures are
 * applied separately and only once, with the work spread over frames by Task.Yield.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sydenor.Backend.AR.Object;
using Sydenor.Backend.AR.Route;
using SydenorLib.AR;
using UnityEngine;

namespace Sydenor.Backend.AR.Controller
{
    public class ARSceneChunksControllerEditor
    {
        /// <summary>
        /// These form a visibility window in route distance units around the current distance:
        /// chunks up to 300 ahead and up to 600 behind are shown.
        /// </summary>
        private const int VisibilityDistanceAhead = 300;
        private const int VisibilityDistanceBehind = 600;
        
        private readonly Dictionary<Guid, ARModel> chunks = new();
        private readonly GameObject chunksGameObject;
        private Vector3 cameraOffset;
        /// <summary>
        /// UpdateBase sets this on each pass. When true, it forces the transform and visibility of
        /// every chunk to be recomputed in that pass.
        /// </summary>
        private bool cameraOffsetChanged;
        private bool showTexturedChunks;
        private readonly Shader shaderForHide;
        private readonly Shader shaderForTexture;

        public Action ShowTexturedChunksChanged;

        public ARSceneChunksControllerEditor(GameObject chunksGameObject)
        {
            this.chunksGameObject = chunksGameObject;

            shaderForHide = Shader.Find("Sydenor/ShadowReceiver");
            shaderForTexture = Shader.Find("Sydenor/ShadowsChunks");
        }

        public GameObject GameObject => chunksGameObject;

        public bool IsChunkTexturesLoaded { get; private set; }
        
        public bool ShowTexturedChunks
        {
            get => showTexturedChunks;
            set => UpdateShowTexturedChunks(value);
        }

        public void Clean()
        {
            // The values are copied first because RemoveChunk removes entries from the dictionary,
            // which would break enumeration of the live collection.
            foreach (var chunk in chunks.Values.ToList())
            {
                RemoveChunk(chunk.Id, true);
            }
        }

        public void AddChunk(ARModel chunk)
        {
            // Dictionary.Add throws for an Id that is already present, so a chunk must be removed
            // before it is added again.
            chunks.Add(chunk.Id, chunk);
        }

        public ARModel GetChunk(Guid id)
        {
            chunks.TryGetValue(id, out var chunk);

            return chunk;
        }

        public bool RemoveChunk(Guid id, bool unloadAsset = false)
        {
            if (!chunks.Remove(id, out var chunk))
                return false;

            chunk.DestroyInstance();

            // The asset is unloaded only on request; Clean always asks for it.
            if (unloadAsset)
                ARCustomModelLoader.UnloadAsync(chunk.FilePath);

            return true;
        }

        public async Task LoadChunkTexturesAsync(Action<int, int> progressCallback = null)
        {
            // Once the flag is set, later calls return at once, so chunks instantiated after the
            // first full pass get no texture from this method.
            if (IsChunkTexturesLoaded)
                return;

            var counter = 0;

            foreach (var chunk in chunks.Values)
            {
                // Chunks that are not yet instantiated, or that lack a MeshRenderer, are skipped
                // but still counted toward progress.
                if (chunk.Instance != null && chunk.Instance.TryGetComponent<MeshRenderer>(out var meshRenderer))
                {
                    // LoadChunkTexture also returns UV coordinates, which replace the mesh's UVs
                    // so that they match the loaded texture.
                    meshRenderer.material.mainTexture = ARChunkFormater.LoadChunkTexture(chunk.FilePath, out var uvs);

                    if (chunk.Instance.TryGetComponent<MeshFilter>(out var meshFilter))
                    {
                        meshFilter.sharedMesh.uv = uvs;
                    }
                }

                progressCallback?.Invoke(++counter, chunks.Count);

                // Yields after each chunk so the work spreads over frames. The chunks dictionary
                // must not change until the loop ends, or resuming the enumeration throws.
                await Task.Yield();
            }

            IsChunkTexturesLoaded = true;
        }

        public void Update(Vector3 cameraOffset, float distance)
        {
            UpdateBase(cameraOffset);
            UpdateChunks(distance);
        }

        public async Task UpdateAsync(Vector3 cameraOffset, float distance, Action<float> progressCallback = null)
        {
            UpdateBase(cameraOffset);

            await UpdateChunksAsync(distance, progressCallback);
        }

        private void UpdateBase(Vector3 cameraOffset)
        {
            // Compares against the offset from the previous call. Because the stored offset starts
            // at zero, a first call with a zero offset counts as unchanged.
            cameraOffsetChanged = this.cameraOffset != cameraOffset;
            this.cameraOffset = cameraOffset;
        }

        private void UpdateChunks(float distance)
        {
            foreach (var chunk in chunks.Values)
            {
                Update(chunk, distance);
            }
        }

        private async Task UpdateChunksAsync(float distance, Action<float> progressCallback)
        {
            var counter = 0;
            foreach (var chunk in chunks.Values)
            {
                Update(chunk, distance);
                // Reports the fraction done; for example, 3 of 4 chunks gives 0.75.
                progressCallback?.Invoke((float) ++counter / chunks.Count);
                await Task.Yield();
            }
        }

        private void Update(ARModel chunk, float distance)
        {
            var hasInstantiated = false;

            if (chunk.Instance == null)
            {
                hasInstantiated = TryInstantiate(chunk);
            }

            // Visibility is only re-evaluated here. A change in distance alone, with the same
            // camera offset and no NeedsUpdateTransform flag, leaves chunks that are already
            // placed as they were.
            if (hasInstantiated || cameraOffsetChanged || chunk.NeedsUpdateTransform)
            {
                UpdateTransform(chunk, distance);
            }
        }

        private void UpdateTransform(ARModel chunk, float distance)
        {
            var isVisible = IsVisible(chunk, distance);

            // Shifts the chunk by the negative camera offset, the same subtraction that
            // GetWorldPosition applies to route points.
            chunk.SetPosition(-cameraOffset);
            chunk.NeedsUpdateTransform = false;
            chunk.SetActive(isVisible);
        }

        private bool TryInstantiate(ARModel chunk)
        {
            // A null path or a failed load returns false. Because Instance then stays null, Update
            // tries again on the next pass.
            if (chunk.FilePath == null)
                return false;

            var chunkGo = ARChunkFormater.LoadChunk(chunk.FilePath, false);

            if (chunkGo == null)
            {
                return false;
            }

            chunkGo.transform.parent = chunksGameObject.transform;

            ARUtils.SetLayer(ARConstants.AREnvironmentLayer, chunkGo, true);
            chunkGo.AddComponent<MeshCollider>().enabled = true;

            if (chunkGo.TryGetComponent<MeshRenderer>(out var meshRenderer))
            {
                // A new chunk takes the shader for the current textured-view setting, since
                // UpdateShowTexturedChunks only reaches chunks that already have an instance.
                meshRenderer.material.shader = showTexturedChunks ? shaderForTexture : shaderForHide;
            }

            chunk.Instance = chunkGo.AddComponent<ARModelScript>();

            RouteTransformerManager.AddChunkMesh(chunk);

            return chunk.Instance != null;
        }

        private void UpdateShowTexturedChunks(bool value)
        {
            // Returns early when the value is unchanged, so ShowTexturedChunksChanged fires only
            // on a real change.
            if (showTexturedChunks == value)
                return;

            showTexturedChunks = value;

            foreach (var chunk in chunks.Values)
            {
                if (chunk.Instance != null && chunk.Instance.TryGetComponent<MeshRenderer>(out var meshRenderer))
                {
                    meshRenderer.material.shader = showTexturedChunks ? shaderForTexture : shaderForHide;
                }
            }

            ShowTexturedChunksChanged?.Invoke();
        }

        private bool IsVisible(ARModel chunk, float distance)
        {
            // Both bounds are exclusive. At a distance of 1000, a chunk shows only if its
            // Data.Distance lies strictly between 400 and 1300.
            return chunk.Data.Distance < distance + VisibilityDistanceAhead && chunk.Data.Distance > distance - VisibilityDistanceBehind;
        }
    }
}
