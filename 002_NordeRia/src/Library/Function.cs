/*
 * Workflow subtype whose Create factory records the owning workflow; Owner stays null when
 * constructed directly.
 */
namespace NordeRia.Library;

public class Function : Workflow
{
    public Workflow Owner { get; private set; }

    public Function()
    {}

    public static Function Create(Workflow Workflow)
    {
        return new()
        {
            Owner = Workflow
        };
    }
}
