using Xunit;

// 驱动与工具类有静态状态（DlmsHelper地址、HdlcLayer帧序列、IoC、Locations、记忆驱动历史值），测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]
