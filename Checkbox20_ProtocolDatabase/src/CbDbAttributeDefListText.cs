/*
 * One list text row; EF Core ties it to its attribute definition.
 */
namespace Checkbox20_ProtocolDatabase
{
    public class CbDbAttributeDefListText
    {
        public int Id { get; set; }
        public string Text { get; set; }
    }
}
