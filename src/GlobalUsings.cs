// Code in namespace eldaTor names the settings classes as Tool_Settings.X.
global using Tool_Settings = eldaTor.Models.Tool_Settings;
