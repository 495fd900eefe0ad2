namespace CY.Arayuz;

// Style constant holders that Rk.2.cs imports statically; no member of them is read.
public static class FBoyutlar { }

public static class FRenkler { }

public static class FYazilar { }
