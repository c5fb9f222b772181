namespace Mathstorm
{
    /// <summary>
    /// The Subject host setting: Mixed alternates subjects for team rounds, the others lock one.
    /// </summary>
    public enum SubjectMode
    {
        Mixed,
        Calculus,
        LinearAlgebra
    }
}
