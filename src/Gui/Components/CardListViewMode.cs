/*
 * A two-value choice between showing cards as a list or as icons.
 */
namespace PelreZo.Flux.Gui.Components;

public enum CardListViewMode
{
    List,
    Icon
}
