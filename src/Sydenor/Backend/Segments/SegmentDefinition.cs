/*
 * Read-only limits for one segment type: whether length and position are fixed, default, minimum
 * and maximum length, and allowed grade range. The constructor takes fixedPosition before
 * fixedLength, the reverse of the property order.
 */
using UnityEngine;

namespace Sydenor.Backend.Segments
{
    public class SegmentDefinition
    {
        public string Name { get; }
        public bool FixedLength { get; }
        public bool FixedPosition { get; }
        public float DefaultLength { get; }
        public float MinLength { get; }
        public float MaxLength { get; }
        public float MinGrade { get; }
        public float MaxGrade { get; }
        
        public SegmentDefinition(string name, bool fixedPosition, bool fixedLength, float defaultLength, float minLength, float maxLength, float minGrade, float maxGrade)
        {
            DefaultLength = defaultLength;
            MinLength = minLength;
            MaxLength = maxLength;
            MinGrade = minGrade;
            MaxGrade = maxGrade;
            Name = name;
            FixedLength = fixedLength;
            FixedPosition = fixedPosition;
        }
    }
}
