namespace ZenroLix;
