using SydenorLib.AR;

namespace Sydenor.Backend.AR.Object
{
    /// <summary>
    /// A 3D model loaded from a file; as a chunk it is a piece of the route's terrain mesh described by Data.
    /// </summary>
    public class ARModel : ARObject
    {
        /// <summary>
        /// Name comes from the data's ArName; null data leaves Name null.
        /// </summary>
        public ARModel(ARObjectData data, string filePath)
        {
            Data = data;
            FilePath = filePath;
            Name = data?.ArName;
        }

        /// <summary>
        /// For subclasses that keep their own data. Data stays null here.
        /// </summary>
        protected ARModel(string filePath)
        {
            FilePath = filePath;
        }

        public ARObjectData Data { get; }

        public string FilePath { get; protected set; }

        public new ARModelScript Instance
        {
            get => base.Instance as ARModelScript;
            set => base.Instance = value;
        }
    }
}
