// Runs the request-building example, then the contracts round-trip example.
RequestsExample.Run();
ContractsExample.Run();
