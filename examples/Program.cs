ContractsExample.Run();
