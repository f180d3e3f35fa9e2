namespace PubgRecoilController.Input;

public enum DiagnosticLevel { Info, Warning, Error }
