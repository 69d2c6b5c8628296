/*
 * Sets up a price-change marker from a signed percent. A positive value fills and enables the
 * increase label, deactivates this object and plays the angry particle. A negative value fills the
 * sale label and activates this object. Zero disables both.
 */
using TMPro;
using UnityEngine;

public class SaleMark : MonoBehaviour
{
  [SerializeField]
  private TMP_Text increaseText;
  [SerializeField]
  private TMP_Text saleText;
  [SerializeField]
  private ParticleSystem angryParticle;

  public void Initialize(int salePercent)
  {
    switch (salePercent)
    {
      case > 0:
        increaseText.text = "+" + salePercent + "%";
        increaseText.gameObject.SetActive(true);
        gameObject.SetActive(false);
        angryParticle.Play();
        break;
      case < 0:
        // A negative value already carries its minus sign, so -20 is shown as "-20%".
        saleText.text = salePercent + "%";
        increaseText.gameObject.SetActive(false);
        gameObject.SetActive(true);
        angryParticle.Stop();
        break;
      default:
        increaseText.gameObject.SetActive(false);
        gameObject.SetActive(false);
        angryParticle.Stop();
        break;
    }
  }
}
