// Stand-in for the game: the current run and the players' bodies with their health and barrier.
// The host's part starts runs and fills the player list.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RoR2
{
    public class Run
    {
        public static Run instance;
    }

    public enum TeamIndex { Neutral, Player, Monster }

    public class TeamComponent
    {
        public TeamIndex teamIndex;
    }

    public class HealthComponent
    {
        public bool alive = true;
        public float fullCombinedHealth;
        public float barrier;

        public void AddBarrier(float value)
        {
            barrier += value;
        }
    }

    public class CharacterBody
    {
        public HealthComponent healthComponent;
        public TeamComponent teamComponent;
    }

    public class NetworkUser
    {
        public static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = instancesList.AsReadOnly();

        public CharacterBody body;

        public CharacterBody GetCurrentBody() => body;
    }
}
