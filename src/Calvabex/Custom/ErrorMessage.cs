using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Shows why the last action failed, until dismissed.
    /// </summary>
    [RequireComponent(typeof(Text))]
    public class ErrorMessage : MonoBehaviour
    {

        public void ShowMessage(string message)
        {
            GetComponent<Text>().text = message;
        }

        public void Dismiss()
        {
            GetComponent<Text>().text = "";
        }
    }
}
