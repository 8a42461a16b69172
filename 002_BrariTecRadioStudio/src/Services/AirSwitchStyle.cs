/*
 * Two separate enums: the switch style Cut or Fade, and the timing Now or AfterCurrent.
 */
namespace BrariTecRadioStudio.Services;

public enum AirSwitchStyle { Cut, Fade }

public enum AirSwitchTiming { Now, AfterCurrent }
