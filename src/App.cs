/*
 * Declares App, a class whose constructor sets no state and runs no code.
 */
using PelreZo.Flux;

namespace PelreZo.Flux;

public class App
{
    public App()
    {
    }
}
