using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.Custom
{
    /// <summary>
    /// Shows why the last action failed, until dismissed.
    /// </summary>
    public class ErrorMessage : MonoBehaviour
    {
        public Text text;

        public void ShowMessage(string message)
        {
            text.text = message;
        }

        public void Dismiss()
        {
            text.text = "";
        }
    }
}
