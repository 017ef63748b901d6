using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Calvabex.GemRush.Graphics
{
    /// <summary>
    /// The cards of one hand, laid out as CardView children. A click on a card is reported through
    /// spread.onClick with the card's GameObject.
    /// </summary>
    public class CardSpread : MonoBehaviour, IEnumerable<CardView>
    {
        public class Spread
        {
            public event Action<GameObject> onClick;

            public void Click(GameObject cardObject)
            {
                if (onClick != null)
                    onClick(cardObject);
            }
        }

        public Spread spread = new Spread();

        private List<CardView> views = new List<CardView>();

        /// <summary>
        /// Views of cards still held are kept with their marks, so selections survive a resync.
        /// </summary>
        public void Sync(IEnumerable<Card> cards)
        {
            var held = cards.ToList();
            for (int i = views.Count - 1; i >= 0; i--)
            {
                if (!held.Contains(views[i].card))
                {
                    Destroy(views[i].gameObject);
                    views.RemoveAt(i);
                }
                else
                {
                    views[i].Set(views[i].card, views[i].marked);
                }
            }
            foreach (var card in held)
            {
                if (FindID(card.id) == null)
                {
                    // Named so a typed line can reach it, e.g. "card12 Click".
                    var cardObject = new GameObject("card" + card.id);
                    cardObject.transform.SetParent(transform);
                    var view = cardObject.AddComponent<CardView>();
                    view.cardSpread = this;
                    view.Set(card, false);
                    views.Add(view);
                }
            }
            views.Sort((a, b) => held.IndexOf(a.card) - held.IndexOf(b.card));
        }

        /// <summary>
        /// Marks exactly the cards the filter accepts; true when any card is marked.
        /// </summary>
        public bool DisplayAllMarks(Predicate<Card> marked)
        {
            bool any = false;
            foreach (var view in views)
            {
                bool mark = marked(view.card);
                view.Set(view.card, mark);
                any |= mark;
            }
            return any;
        }

        public void DisplayAllMarks(List<CardView> marked)
        {
            foreach (var view in views)
                view.Set(view.card, marked.Contains(view));
        }

        public void DisplayMarked(CardView view, bool marked)
        {
            view.Set(view.card, marked);
        }

        public CardView FindID(int cardId)
        {
            return views.Find(view => view.card.id == cardId);
        }

        public IEnumerator<CardView> GetEnumerator()
        {
            return views.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
