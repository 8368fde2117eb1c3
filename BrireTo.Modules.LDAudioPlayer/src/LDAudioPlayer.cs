namespace BrireTo.Modules.LDAudioPlayer { public class LDAudioPlayer {} }
