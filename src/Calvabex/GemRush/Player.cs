using System;

namespace Calvabex.GemRush
{
    public class Player
    {
        public enum Status
        {
            Playing,
            Dropped,
            TimedOut,
        }

        public event Action<Player> OnPlayerMoved;
        public event Action<Player, int> OnPointsEarned;

        public Player()
        {
            hand = new CardPile();
            skill = Skill.Unassigned;
            score = 0;
            _loc = Loc.Zero;
            turnsTaken = 0;
            turnsScoring2plus = 0;
            turnsScoring4plus = 0;
            combinedDoorCost = new GemGroup();
            recentDoorScores = new int[recentDoorScoresCount];
        }

        public Player(Gem color, int playerNum)
            : this()
        {
            this.playerNum = playerNum;
            colorGem = color;
        }

        public Loc Loc
        {
            get { return _loc; }
            set
            {
                _loc = value;
                if(OnPlayerMoved != null)
                    OnPlayerMoved(this);
            }
        }

        public int MovesPerTurn
        {
            get
            {
                // The Caffeination skill doubles moves from 3 to 6.
                return HasSkill(Skill.Caffeination) ? 2 * GameState.movesPerTurn : GameState.movesPerTurn;
            }
        }

        public int MaxHandSize
        {
            get
            {
                int handSize = GameState.handMax;
                if (HasSkill(Skill.Preservation))
                    handSize += 1;
                return handSize;
            }
        }

        /// <summary>
        /// patience lifts the base limit. A prestidigitationLimit of zero or more caps it further;
        /// for example, a base of 5 with prestidigitationLimit 2 gives 2. A negative value means no
        /// cap.
        /// </summary>
        public int CurrentHandLimit
        {
            get
            {
                int baseLimit = patience ? int.MaxValue : MaxHandSize;
                return prestidigitationLimit < 0 ? baseLimit : Math.Min(baseLimit, prestidigitationLimit);
            }
        }

        public bool IsPlaying()
        {
            return status == Status.Playing;
        }

        public bool HasSkill(Skill s)
        {
            return skill == s;
        }

        public void AddPoints(int amount)
        {
            score += amount;
            if (OnPointsEarned != null)
                OnPointsEarned(this, amount);
        }

        /// <summary>
        /// Newest score goes to index 0, older ones shift right, and the oldest is dropped. With
        /// [5,3,1], recording 7 gives [7,5,3].
        /// </summary>
        public void RecordDoorScore(int pointsEarned)
        {
            for (int i = recentDoorScores.Length - 1; i >= 1; --i)
                recentDoorScores[i] = recentDoorScores[i - 1];
            recentDoorScores[0] = pointsEarned;
        }

        public int playerNum;
        public Gem colorGem;
        public CardPile hand;
        public Skill skill;
        public int score;
        public int turnsTaken;             // Number of turns taken (technically number of times TakeTurn has been called on this Player).
        public int turnsScoring2plus;      // Number of turns in which 2 or more doors were scored.
        public int turnsScoring4plus;      // Number of turns in which 4 or more doors were scored
        public GemGroup combinedDoorCost;  // The combined cost of all the doors the player has scored.
        public int[] recentDoorScores;     // The points scored for the last few doors (see `recentDoorScoresCount`).
        private const int recentDoorScoresCount = 3;

        // Per-turn state of the player's skill and hand limits.
        public bool skillExhausted;
        public bool patience;
        /// <summary>
        /// Negative means no prestidigitation cap is in force.
        /// </summary>
        public int prestidigitationLimit = -1;
        public int cardsAtTurnStart;

        private Loc _loc;
        public Status status;
    }
}
