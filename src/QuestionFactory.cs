/*
 * Generates random multiple-choice math questions. Each Create method picks one form of question,
 * draws small integers, and computes the true answer. It also writes an explanation that ends in
 * that answer, then passes the answer and two or three slip values to Build. The int overload of
 * Build turns numbers into strings and adds an alternating near-miss rule. The string overload
 * keeps the unique slips, tops up with near misses to four choices, shuffles them and finds where
 * the answer landed. One static Random drives both the number draws and the shuffle.
 */
using System;
using System.Collections.Generic;

namespace Mathstorm
{
    /// <summary>
    /// Makes fresh questions from random numbers. Wrong choices come from common slips, topped up
    /// with near misses, so the four choices are always distinct and the answer sits at a random place.
    /// </summary>
    internal static class QuestionFactory
    {
        /// <summary>
        /// These exact labels become MathQuestion.Subject, and the tests and the HUD header compare
        /// against them.
        /// </summary>
        private const string Calculus = "Calculus";
        private const string LinearAlgebra = "Linear Algebra";
        private static readonly Random random = new Random();

        public static MathQuestion CreateCalculus()
        {
            // Next(3) yields 0, 1 or 2, so derivative, integral and limit each come up a third of
            // the time.
            switch (random.Next(3))
            {
                case 0:
                {
                    // Upper bounds of Next are exclusive: a is 2..5, b is 2..7, c is 2..9, d is
                    // 1..9 and k is -3..3. d only appears in f and drops out of f'.
                    int a = random.Next(2, 6), b = random.Next(2, 8), c = random.Next(2, 10), d = random.Next(1, 10), k = random.Next(-3, 4);
                    // f'(k) = 3ak^2 + 2bk + c; for a=2, b=3, c=4, k=-1 that is 6 - 6 + 4 = 4.
                    int answer = 3 * a * k * k + 2 * b * k + c;
                    // The slips are skipping the power-rule factors (ak^2+bk+c), evaluating f(k)
                    // itself, and leaving out c; with the numbers above and d=5 they are 3, 2 and
                    // 0.
                    return Build(Calculus, "Derivative at a point", "f(x) = " + a + "x^3 + " + b + "x^2 + " + c + "x + " + d + ". What is f'(" + k + ")?",
                        answer, "f'(x) = " + 3 * a + "x^2 + " + 2 * b + "x + " + c + ", so f'(" + k + ") = " + answer + ".",
                        a * k * k + b * k + c, a * k * k * k + b * k * k + c * k + d, 3 * a * k * k + 2 * b * k);
                }
                case 1:
                {
                    // The integrand's coefficients are 3a and 2b, so the antiderivative
                    // ax^3+bx^2+cx has whole coefficients and the answer is an integer. For a=1,
                    // b=2, c=3, n=2 the prompt shows 3x^2 + 4x + 3 and the answer is 8+8+6 = 22.
                    int a = random.Next(1, 4), b = random.Next(1, 5), c = random.Next(1, 6), n = random.Next(1, 4);
                    int answer = a * n * n * n + b * n * n + c * n;
                    // The slips are the integrand's derivative at n, the antiderivative without
                    // dividing by the powers, and dropping the c term. For the numbers above they
                    // are 16, 46 and 16, so Build keeps one 16 and fills the last place with the
                    // near miss 23.
                    return Build(Calculus, "Definite integral", "Integrate " + 3 * a + "x^2 + " + 2 * b + "x + " + c + " from x = 0 to x = " + n + ".",
                        answer, "An antiderivative is " + a + "x^3 + " + b + "x^2 + " + c + "x, which is " + answer + " at x = " + n + " and 0 at x = 0, so the integral is " + answer + ".",
                        6 * a * n + 2 * b, 3 * a * n * n * n + 2 * b * n * n + c * n, a * n * n * n + b * n * n);
                }
                default:
                {
                    // a is 2..9 and the limit is 2a. The slips are a, 0 and a^2; when a=2 the slip
                    // a^2 equals the answer 4 and is skipped, so the near miss 5 takes its place.
                    int a = random.Next(2, 10);
                    return Build(Calculus, "Limit", "What is the limit of (x^2 - " + a * a + ") / (x - " + a + ") as x approaches " + a + "?",
                        2 * a, "x^2 - " + a * a + " = (x - " + a + ")(x + " + a + "), so the quotient is x + " + a + ", which tends to " + 2 * a + ".",
                        a, 0, a * a);
                }
            }
        }

        public static MathQuestion CreateLinearAlgebra()
        {
            // There are four forms, each chosen a quarter of the time.
            switch (random.Next(4))
            {
                case 0:
                {
                    // Entries run -5..9. The slips are adding bc, the negated answer and the a*c -
                    // b*d pairing. These can equal the answer (when bc is 0, or when the answer is
                    // 0), and Build's duplicate check absorbs that.
                    int a = random.Next(-5, 10), b = random.Next(-5, 10), c = random.Next(-5, 10), d = random.Next(-5, 10);
                    int answer = a * d - b * c;
                    return Build(LinearAlgebra, "2x2 determinant", "What is the determinant of [[" + a + ", " + b + "], [" + c + ", " + d + "]]?",
                        answer, "det = ad - bc = (" + a + ")(" + d + ") - (" + b + ")(" + c + ") = " + answer + ".",
                        a * d + b * c, b * c - a * d, a * c - b * d);
                }
                case 1:
                {
                    // Entries run -4..6. The slips are a sign slip on the last product, a shifted
                    // pairing, and the plain sum of all six entries.
                    int a = random.Next(-4, 7), b = random.Next(-4, 7), c = random.Next(-4, 7), d = random.Next(-4, 7), e = random.Next(-4, 7), f = random.Next(-4, 7);
                    int answer = a * d + b * e + c * f;
                    return Build(LinearAlgebra, "Dot product", "What is (" + a + ", " + b + ", " + c + ") . (" + d + ", " + e + ", " + f + ")?",
                        answer, "Multiply matching entries and add: (" + a + ")(" + d + ") + (" + b + ")(" + e + ") + (" + c + ")(" + f + ") = " + answer + ".",
                        a * d + b * e - c * f, a * e + b * f + c * d, a + b + c + d + e + f);
                }
                case 2:
                {
                    int a = random.Next(-3, 7), b = random.Next(-3, 7), c = random.Next(-3, 7), d = random.Next(-3, 7), x = random.Next(-3, 7), y = random.Next(-3, 7);
                    int first = a * x + b * y, second = c * x + d * y;
                    // The answer is a string, so the string Build is called directly with its own
                    // near-miss rule.
                    string answer = Vector(first, second);
                    // Near misses change only the first entry, by k, so every k gives a new
                    // string. The slips are the transpose product, the swapped entries, and the
                    // row sums scaled by x and y.
                    return Build(LinearAlgebra, "Matrix-vector product", "What is [[" + a + ", " + b + "], [" + c + ", " + d + "]] times (" + x + ", " + y + ")?",
                        answer, "Each entry is a row dotted with the vector: (" + a + ")(" + x + ") + (" + b + ")(" + y + ") and (" + c + ")(" + x + ") + (" + d + ")(" + y + "), giving " + answer + ".",
                        k => Vector(first + k, second), Vector(a * x + c * y, b * x + d * y), Vector(second, first), Vector((a + b) * x, (c + d) * y));
                }
                default:
                {
                    int a = random.Next(-4, 10), b = random.Next(-4, 10), d = random.Next(-4, 10);
                    // Pair sorts its two values, so the answer reads the same whichever diagonal
                    // entry is larger; b never affects it.
                    string answer = Pair(a, d);
                    // The slips treat b as an eigenvalue, or give the trace and determinant; near
                    // misses move d by k.
                    return Build(LinearAlgebra, "Eigenvalues", "What are the eigenvalues of the triangular matrix [[" + a + ", " + b + "], [0, " + d + "]]?",
                        answer, "A triangular matrix's eigenvalues are its diagonal entries: " + answer + ".",
                        k => Pair(a, d + k), Pair(a, b), Pair(b, d), Pair(a + d, a * d));
                }
            }
        }

        private static string Vector(int first, int second) => "(" + first + ", " + second + ")";

        /// <summary>
        /// The smaller value comes first: Pair(3, -1) and Pair(-1, 3) both give "-1 and 3", and
        /// equal values give a string such as "2 and 2".
        /// </summary>
        private static string Pair(int first, int second) => Math.Min(first, second) + " and " + Math.Max(first, second);

        /// <summary>
        /// Slips pass through the same ToString as the answer, so a slip equal to the answer is
        /// caught by Build's string comparison. The near-miss offset is never 0, so no near miss
        /// repeats the answer.
        /// </summary>
        private static MathQuestion Build(string subject, string category, string prompt, int answer, string explanation, params int[] slips)
        {
            // Near misses alternate around the answer: +1, -1, +2, -2, ...
            return Build(subject, category, prompt, answer.ToString(), explanation, k => (answer + (k % 2 == 1 ? k / 2 + 1 : -k / 2)).ToString(),
                Array.ConvertAll(slips, s => s.ToString()));
        }

        private static MathQuestion Build(string subject, string category, string prompt, string answer, string explanation, Func<int, string> nearMiss, params string[] slips)
        {
            // The answer goes in first, so it is never crowded out by slips or near misses.
            var choices = new List<string> { answer };
            foreach (string slip in slips)
            {
                // Slips are taken in the order given. One that repeats the answer or an earlier
                // slip is skipped, and any beyond the fourth choice are ignored.
                if (choices.Count < 4 && !choices.Contains(slip)) choices.Add(slip);
            }
            // This runs until there are four choices. It ends only because each near-miss rule in
            // this class yields a different string for each k.
            for (int k = 1; choices.Count < 4; k++)
            {
                // nearMiss is called twice with the same k, and the rules used here compute the
                // same string both times.
                if (!choices.Contains(nearMiss(k))) choices.Add(nearMiss(k));
            }
            // This is a Fisher–Yates shuffle: position i swaps with a random j in 0..i, so each of
            // the 24 orders is equally likely.
            for (int i = choices.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                (choices[i], choices[j]) = (choices[j], choices[i]);
            }
            // The choices are distinct, so IndexOf finds the answer's single place, which is
            // always 0..3.
            return new MathQuestion(subject, category, prompt, choices.ToArray(), choices.IndexOf(answer), explanation);
        }
    }
}
