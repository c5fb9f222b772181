/*
 * Holds one multiple-choice question in read-only fields set once by the constructor: subject and
 * category labels, the prompt, the answer choices, the correct choice's index and an explanation.
 */
namespace Mathstorm
{
    internal sealed class MathQuestion
    {
        public readonly string Subject;
        public readonly string Category;
        public readonly string Prompt;
        public readonly string[] Choices;
        /// <summary>
        /// Client-side copies of team questions carry -1 here until ApplyResult supplies the real
        /// index.
        /// </summary>
        public readonly int CorrectIndex;
        public readonly string Explanation;

        public MathQuestion(string subject, string category, string prompt, string[] choices, int correctIndex, string explanation)
        {
            Subject = subject;
            Category = category;
            Prompt = prompt;
            Choices = choices;
            CorrectIndex = correctIndex;
            Explanation = explanation;
        }
    }
}
