/*
 * Two sides, A and B, with A as the zero default.
 */
namespace BrariTecRadioStudio.Services;

public enum AirSide { A, B }
