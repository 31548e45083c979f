/*
 * A link that does nothing: opening and closing are empty, and every send reports success.
 */
namespace ScadaBase.Link
{
    public class DefaultLink : LinkBase
    {
        public override void Open()
        {
        }

        public override void Close()
        {
        }

        public override bool InnerSend(LinkData data)
        {
            return true;
        }
    }
}
