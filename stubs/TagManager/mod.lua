-- Stand-in for the optional TagManager download, imported with the tag manager button.
return {}
