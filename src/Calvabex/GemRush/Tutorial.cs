using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace Calvabex.GemRush
{
    /// <summary>
    /// Walks a new player through the fixed tutorial deal: each step is an instruction and the one
    /// order that passes it (AdvanceTutorial for "Continue" steps). The steps come from a plain
    /// text script, one step a line: the order type, its int args, "|", then the instruction.
    /// Lines that are blank or start with '#' are skipped.
    /// </summary>
    public class Tutorial : MonoBehaviour
    {
        /// <summary>
        /// Taken from the folder the game runs from.
        /// </summary>
        private const string scriptPath = "Data/Tutorial.txt";

        public Text instructionText;
        public GameObject continueButton;

        public List<Order> requiredOrders = new List<Order>();
        private List<string> instructions = new List<string>();
        public int currentStep;

        public void Begin()
        {
            if (requiredOrders.Count == 0)
            {
                LoadScript();
            }
            currentStep = 0;
            gameObject.SetActive(true);
            ShowStep();
        }

        public void Suspend()
        {
            gameObject.SetActive(false);
        }

        public bool TutorialIsOver()
        {
            return currentStep >= requiredOrders.Count;
        }

        /// <summary>
        /// Once the script is over every order is allowed, so the game goes on normally.
        /// </summary>
        public bool OrderAllowed(Order order)
        {
            return TutorialIsOver() || order == requiredOrders[currentStep];
        }

        public void AdvanceWithOrder(Order order)
        {
            if (!TutorialIsOver() && order == requiredOrders[currentStep])
            {
                currentStep++;
                ShowStep();
            }
        }

        public OrderType ExpectedOrderType()
        {
            return requiredOrders[currentStep].type;
        }

        /// <summary>
        /// The "Continue" button. A step it passes is no game order, so GameView doesn't dismiss the
        /// last refusal ("Click "Continue" to proceed") as it does after one: it is dismissed here.
        /// </summary>
        public void Continue()
        {
            var view = GameView.one;
            if (view.TryOrder(new Order(OrderType.AdvanceTutorial)) == OrderLegality.Legal)
            {
                view.errorMessage.Dismiss();
            }
        }

        private void ShowStep()
        {
            if (TutorialIsOver())
            {
                gameObject.SetActive(false);
                return;
            }
            if (instructionText != null)
            {
                instructionText.text = instructions[currentStep];
            }
            if (continueButton != null)
            {
                continueButton.SetActive(ExpectedOrderType() == OrderType.AdvanceTutorial);
            }
        }

        private void LoadScript()
        {
            requiredOrders = new List<Order>();
            instructions = new List<string>();
            foreach (var rawLine in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, scriptPath)))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int bar = line.IndexOf('|');
                if (bar < 0)
                {
                    Debug.LogError("Tutorial step without '|': " + line, this);
                    continue;
                }
                var words = line.Substring(0, bar).Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var args = new int[words.Length - 1];
                for (int i = 1; i < words.Length; i++)
                {
                    args[i - 1] = int.Parse(words[i]);
                }
                requiredOrders.Add(new Order((OrderType)Enum.Parse(typeof(OrderType), words[0]), args));
                instructions.Add(line.Substring(bar + 1).Trim());
            }
        }
    }
}
