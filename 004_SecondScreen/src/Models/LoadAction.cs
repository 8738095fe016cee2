/*
 * Pairs an optional text description with an optional parameterless callback to run.
 */
using System;

namespace SecondScreen.Models
{
    public class LoadAction
    {
        public string? Description { get; set; }
        public Action? Action { get; set; }
    }
}
