// S is the name under which some of the kit's files call LocalizedStrings: one string set.
global using S = TELTATRO.FilePackageKit.LocalizedStrings;
