/*
 * View models load and unload content and report which Sides value they display on.
 */
using SecondScreen.Models;
using System.Reflection.Emit;

namespace SecondScreen.ViewModels
{
    public interface iViewModel
    {
        void LoadContent();
        void UnloadContent();
        public Sides DisplaySide { get; }
    }
}
