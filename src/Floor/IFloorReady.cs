/*
 * Contract whose implementers run their own code when OnFloorReady is called.
 */
namespace Floor
{
    public interface IFloorReady
    {
        void OnFloorReady();
    }
}
