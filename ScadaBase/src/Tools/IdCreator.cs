/*
 * Builds a random six-character id whose first character is a lowercase letter and whose other
 * five are letters or digits.
 */
namespace ScadaBase.Tools
{
    public static class IdCreator
    {
        private static readonly string Base36 = "abcdefghijklmnopqrstuvwxyz0123456789";

        public static string Create()
        {
            Random rnd = new Random();

            string id = Base36.Substring(rnd.Next(26), 1);

            for (int i = 0; i < 5; i++)
            {
                id += Base36[rnd.Next(36)];
            }

            return id;
        }
    }
}
