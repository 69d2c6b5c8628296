/*
 * Only on the local player's client, multiplies the camera's orthographic size by the trait's
 * first parameter while the trait is applied, and removes that multiplier again on removal.
 */
using Data;

namespace Traits
{
    public class Seer : Trait
    {
        private float OrthographicSize => Data.Params[0];
        
        protected override void OnRpcApply()
        {
            if (Player.isLocalPlayer == false) return;
            
            this.TriggerActivateTrait(true);
            
            if (Define.CinemachineCamera != null)
            {
                // The calculator is registered with this trait as its source, which is the key
                // RemoveCalculatorFromSource uses on removal.
                Define.CinemachineCamera.OrthographicSizeValue.AddCalculator(new LocalCalculatedValue.Calculator(this, OrthographicSize, CalculateTypeEnum.Multiply), 0.9f);
            }
        }

        protected override void OnRpcRemove()
        {
            if (Player.isLocalPlayer == false) return;
            
            this.TriggerDeactivateTrait();
            
            if (Define.CinemachineCamera != null)
            {
                Define.CinemachineCamera.OrthographicSizeValue.RemoveCalculatorFromSource(this, 0.6f);
            }
        }
    }
}
