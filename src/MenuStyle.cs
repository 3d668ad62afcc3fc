/*
 * Names the two menu styles, Map and List.
 */
using System.Collections.Generic;

namespace ChooseYourBed;

public enum MenuStyle { Map, List }
