/*
 * Declares an empty view-model class that carries no state, members or behavior.
 */
namespace TalviRen.App.ViewModels;

public class DesignSurfaceViewModel
{
}
