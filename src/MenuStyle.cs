/*
 * Names the two menu styles, Map and List.
 */
namespace ChooseYourBed;

public enum MenuStyle { Map, List }
