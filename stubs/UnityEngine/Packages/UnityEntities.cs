// Stand-in for Unity's IBufferElementData (Unity.Entities): the marker interface for dynamic-buffer element structs.
namespace Unity.Entities
{
    public interface IBufferElementData
    {
    }
}
