namespace Prototype.Boss.BomberBoss
{
    /// <summary>
    /// Something that fills a cell of the bomber's maze (a pillar, a flame floor); the map hands
    /// itself to each element when it lays them out.
    /// </summary>
    public interface IBomberMapElement
    {
        void Initialize(BomberMap map);
    }
}
