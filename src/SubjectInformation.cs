/// <summary>
/// Information that is itself a subject. It has a default importance of 0.75, ignores `opinionDot`,
/// takes its log and string names from GetName, and visits no subjects.
/// </summary>
public class SubjectInformation : Information, ISubject {

    public SubjectInformation() {
    }

    public SubjectInformation(OctSaveInitializer initializer) : base(initializer) {
    }

    protected override void VisitSubjects() {
    }

    public virtual float GetImportance(float opinionDot = 0) {
        return 0.75f;
    }

    public virtual string GetLogName() {
        return GetName();
    }

    public override string ToString() {
        return GetName();
    }

}
