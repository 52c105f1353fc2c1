/*
 * Declares an empty token type that has only a parameterless constructor.
 */
namespace CCHandling
{
    public class Token
    {
        public Token()
        {

        }
    }
}
