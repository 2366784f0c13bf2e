/// <summary>
/// Single-method provider returning an EndlessMonsterMomentStats value to callers that need one.
/// </summary>
public interface IEndlessMonsterMomentStatsProvider
{
	EndlessMonsterMomentStats GetStats();
}
