/*
 * Declares a contract that turns card details into a token string.
 */
namespace CCHandling
{
    public interface ITokenizer
    {
        string GetToken(CardInfo card);
    }
}
