/*
 * Visual for one rhythm event: placed and rotated once, then recoloured by its judgement.
 */
using UnityEngine;
using UnityEngine.UI;

public class Note : MonoBehaviour
{
    [SerializeField]
    private Image image;
    [SerializeField]
    private Color handledColor, missedColor, failedColor;

    /// <summary>
    /// posX is measured along the parent strip; angle rotates the image about z.
    /// </summary>
    public void SetNote(float angle, float posX)
    {
        GetComponent<RectTransform>().anchoredPosition = new Vector2(posX, 0f);
        GetComponent<RectTransform>().localEulerAngles = new Vector3(0f, 0f, angle);
    }

    public void Handled() { image.color = handledColor; }

    public void Missed() { image.color = missedColor; }

    public void Failed() { image.color = failedColor; }
}
