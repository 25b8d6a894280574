/*
 * Holds a scene object's identity, name and offsets, and forwards position, rotation, scale and
 * active state to its optional GameObject instance. Every setter does nothing while no instance is
 * attached. The Id is copied into the instance's script both when the Id changes and when a new
 * instance is attached, so the two never disagree. Attaching an instance also raises
 * NeedsUpdateTransform.
 */
using System;
using UnityEngine;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// An object of the AR scene; its GameObject (Instance) exists only while the object is shown.
    /// </summary>
    public abstract class ARObject
    {
        private Guid id;
        private ARObjectScript instance;

        public Guid Id
        {
            get => id;
            set
            {
                id = value;
                if (instance != null)
                {
                    instance.ObjectId = value;
                }
            }
        }

        public string Name { get; set; }
        public Vector3 PositionOffset { get; set; }
        public Quaternion RotationOffset { get; set; } = Quaternion.identity;
        public bool NeedsUpdateTransform { get; set; }

        public ARObjectScript Instance
        {
            get => instance;
            set
            {
                instance = value;
                if (instance != null)
                {
                    instance.ObjectId = id;
                }

                // Raised on every assignment, including assigning null.
                NeedsUpdateTransform = true;
            }
        }

        public void DestroyInstance()
        {
            if (instance != null)
            {
                UnityEngine.Object.Destroy(instance.gameObject);
            }

            // Cleared even when it was already null, so Instance reads null afterwards;
            // NeedsUpdateTransform is left as it was.
            instance = null;
        }

        public void SetPosition(Vector3 position)
        {
            if (instance != null)
            {
                instance.transform.position = position;
            }
        }

        public void SetRotation(Quaternion rotation)
        {
            if (instance != null)
            {
                instance.transform.rotation = rotation;
            }
        }

        public void SetLocalScale(Vector3 scale)
        {
            if (instance != null)
            {
                instance.transform.localScale = scale;
            }
        }

        public void SetActive(bool active)
        {
            if (instance != null && instance.gameObject.activeSelf != active)
            {
                instance.gameObject.SetActive(active);
            }
        }

        protected void CopyBaseFrom(ARObject other)
        {
            // Goes through the Id setter, so an attached instance also receives the copied id.
            Id = other.Id;
            Name = other.Name;
            PositionOffset = other.PositionOffset;
            RotationOffset = other.RotationOffset;
            NeedsUpdateTransform = true;
        }
    }
}
