/*
 * Holds one float setting as a reactive value kept within MinValue and MaxValue, with PlayerPrefs
 * under NameID as its store. The constructor subscribes the clamp before it calls Load, so a
 * stored value outside the range is pulled back in.
 */
using R3;
using UnityEngine;

namespace Setting
{
    public class FloatSettingElement : ISettingElement
    {
         private readonly float _default;
         public string NameID { get; }
         public string DescriptionID { get; }
         public float MaxValue { get; }
         public float MinValue { get; }

         public ReactiveProperty<float> Value { get; }

         public FloatSettingElement(string nameID, string descriptionID, float defaultValue, float minValue = 0f, float maxValue = 1f)
         {
              NameID = nameID;
              DescriptionID = descriptionID;
              _default = defaultValue;
              Value = new ReactiveProperty<float>(defaultValue);
              MinValue = minValue;
              MaxValue = maxValue;
              Value.DistinctUntilChanged()
                   .Subscribe(this, (value,state) =>
                   {
                        // An out-of-range value is replaced by the bound, which re-enters this
                        // handler with an in-range value. For example, 150 with a maximum of 100
                        // becomes 100, and -5 with a minimum of 0 becomes 0.
                        if (value < state.MinValue)
                        {
                             state.Value.Value = state.MinValue;
                             return;
                        }

                        if (value > state.MaxValue)
                             state.Value.Value = state.MaxValue;
                   });
              Load();
         }

         public void Reset()
         {
              Value.Value = _default;
         }

         public void Load()
         {
              Value.Value = PlayerPrefs.GetFloat(NameID, _default);
         }

         /// <summary>
         /// Reset and assignments to Value do not persist in this class; only this call writes to
         /// PlayerPrefs.
         /// </summary>
         public void Save()
         {
              PlayerPrefs.SetFloat(NameID, Value.Value);
         }
    }
}
