/*
 * Holds one IsCancelable flag, given to the constructor and settable afterwards.
 */
namespace Checkbox20.LandeVo
{
  internal class EditAttributeArgs
  {
    public EditAttributeArgs(bool isCancelable)
    {
      this.IsCancelable = isCancelable;
    }

    public bool IsCancelable { get; set; }
  }
}
