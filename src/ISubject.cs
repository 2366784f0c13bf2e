/// <summary>
/// Subject contract: importance weighted by an optional opinionDot defaulting to 0, plus names.
/// </summary>
public interface ISubject
{
	float GetImportance(float opinionDot = 0f);

	string GetName();

	string GetLogName();
}
