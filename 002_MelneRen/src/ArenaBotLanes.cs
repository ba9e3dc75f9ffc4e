using System.Linq;

sealed partial class ArenaBot
{
    /// <summary>
    /// The lane to push (-1 left, 1 right): the one whose enemy side tower has the least health
    /// left, a fallen tower counting as none, plus the health of enemy troops already in that lane
    /// as its defence. A lane the bot is already following wins a tie; otherwise the right lane.
    /// </summary>
    int AttackLane()
    {
        float Cost(int lane)
        {
            float towers = 0f;
            for (int index = Enemy * 3 + 1; index < Enemy * 3 + 3; index++)
                if (Standing(index) && Lane(TowerCentre(index).z) == lane) towers += session.BotMatch.Health[index];
            return towers + enemies.Where(e => !e.Building && Lane(e.At.z) == lane).Sum(e => e.Health);
        }
        float left = Cost(-1), right = Cost(1);
        if (left == right) return followLane != 0 ? followLane : 1;
        return left < right ? -1 : 1;
    }
}
