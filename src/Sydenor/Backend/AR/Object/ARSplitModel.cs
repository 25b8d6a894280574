using Sydenor.Backend.AR.Controller;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// Start, finish or split marker; its name is the text shown on the marker.
    /// </summary>
    public class ARSplitModel : ARPositionedObject
    {
        public ARModelType PrefabType { get; set; }

        /// <summary>
        /// There is no separate field: the marker text travels with Name through CopyPositionFrom.
        /// </summary>
        public string Text => Name;

        public ARSplitModel Backup()
        {
            var copy = new ARSplitModel();
            copy.Restore(this);
            return copy;
        }

        public void Restore(ARSplitModel other)
        {
            CopyPositionFrom(other);
            PrefabType = other.PrefabType;
        }

        public override ARPositionedObject BaseBackup() => Backup();
    }
}
